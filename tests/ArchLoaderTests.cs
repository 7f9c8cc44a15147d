/*
 * Checks how ArchLoader turns meter answers into records and grid rows, saves and reopens a
 * transport file, runs a load against a fake meter, and how a few helpers behave. Answer builds a
 * reply as a zero byte, a count byte, then each value's bytes in BitConverter's order. ArchRecord
 * lists one archive record's fields in the order the decoder reads them, and Bytes strips the two
 * header bytes to leave bare record bytes. The load tests read the outcome from the StartLoad
 * callbacks, and their asserts expect those callbacks to have run before StartLoad returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CytaVel.Modbus;
using Xunit;
using static CytaVel.ArchLoader;

namespace CytaVel.Tests
{
    public class ArchLoaderTests
    {
        /// <summary>
        /// A value of any other type, such as a long or a float, is skipped without error, so each
        /// literal must carry the uint, int, ushort or double type the decoder expects.
        /// </summary>
        static List<byte> Answer(int count, params object[] values)
        {
            List<byte> data = new List<byte> { 0, (byte)count };
            foreach (object v in values)
            {
                switch (v)
                {
                    case uint u: data.AddRange(BitConverter.GetBytes(u)); break;
                    case int i: data.AddRange(BitConverter.GetBytes(i)); break;
                    case ushort s: data.AddRange(BitConverter.GetBytes(s)); break;
                    case double d: data.AddRange(BitConverter.GetBytes(d)); break;
                }
            }
            return data;
        }

        /// <summary>
        /// Five uint words and then seven doubles. The tests read the third word back as
        /// magnetOvertime, the first double as vstall, the second as the row's Vst, the fifth as
        /// Temp and the last as vsterr.
        /// </summary>
        static object[] ArchRecord(uint key, uint events, double vstall, double vst) =>
            new object[] { key, events, 60u, 0u, 0u, vstall, vst, vst * 1.1, 15.5, 101.325, 0.998, 0.25 };

        [Fact]
        public void ArchiveAnswerDecodesIntoRecordsAndRows()
        {
            // The second record is all zeros, which is expected to give a row that is not inited.
            List<byte> answer = Answer(2, ArchRecord(2024031509, 4, 1250.5, 2.5).Concat(ArchRecord(0, 0, 0, 0)).ToArray());
            List<storedata_t> recs = DecodeArchive(answer);
            Assert.Equal(2, recs.Count);
            Assert.Equal(2024031509u, recs[0].key);
            Assert.Equal(4u, recs[0].events);
            Assert.Equal(60u, recs[0].magnetOvertime);
            Assert.Equal(1250.5, recs[0].vstall);
            Assert.Equal(0.25, recs[0].vsterr);

            // The key is read as a packed date and hour, and the Date string checks that reading.
            ArchGridViewModel row = new ArchGridViewModel(Utils.DateTimeUtils.IsoToDateTime(recs[0].key), recs[0]);
            Assert.True(row.IsInited);
            Assert.Same(recs[0], row.Original);
            Assert.Equal("15.03.2024 09:00", row.Date);
            // Numbers are formatted in the current culture, so the expected strings are built the
            // same way rather than written as literals.
            Assert.Equal(2.5.ToString("F4"), row.Vst);
            Assert.Equal(15.5.ToString("F2"), row.Temp);
            Assert.False(new ArchGridViewModel(DateTime.MinValue, recs[1]).IsInited);
            Assert.Contains("магнит", MainViewModel.GetArchErrorsString(recs[0]));

            // A record cut short is left out.
            Assert.Single(DecodeArchive(answer.Take(answer.Count - 1).ToList()));
        }

        [Fact]
        public void JournalAnswersDecodeIntoEventsAndChanges()
        {
            MBRegManager mgr = new MBRegManager();
            // Each event is a date word, a time word, code and status ushorts, and two int words.
            // The first, code 2 with status 1, is expected to be an alarm shown as the magnet
            // message; the second, code 9 with status 0, is not.
            List<event_t> evs = DecodeEvents(Answer(2, 20240315u, 93005u, (ushort)2, (ushort)1, 0, 0,
                                                       20240316u, 100000u, (ushort)9, (ushort)0, 0, 0));
            Assert.Equal(2, evs.Count);
            EventGridViewModel magnet = new EventGridViewModel(evs[0], new DateTime(2024, 3, 15, 9, 30, 5), mgr);
            Assert.Equal("Обнаружено воздействие магнита", magnet.Code);
            Assert.Equal("15.03.2024 09:30:05", magnet.Date);
            Assert.True(evs[0].IsAlarm);
            Assert.False(evs[1].IsAlarm);
            Assert.NotEqual(evs[0].GetStatus(), evs[1].GetStatus());

            // Float values travel as their raw bit patterns in uint words. The row for register
            // 0x9C40, which the table names mb_p, turns them back into floats.
            int oldBits = BitConverter.SingleToInt32Bits(101.325f), newBits = BitConverter.SingleToInt32Bits(98.5f);
            List<change_t> chs = DecodeChanges(Answer(2, 20240315u, 93005u, (ushort)0x9C40, (uint)oldBits, (uint)newBits,
                                                         20240315u, 93010u, (ushort)0x9C50, 0xFFFFu, 7u));
            ChangeGridViewModel p = new ChangeGridViewModel(chs[0], DateTime.Now, mgr);
            Assert.Equal("mb_p", p.Code);
            Assert.Equal(101.325f.ToString("F3"), p.OldVal);
            Assert.Equal(98.5f.ToString("F3"), p.NewVal);
            // The second change carries 0xFFFF as its old value, which is expected to show as -1,
            // and 7 as its new one.
            Assert.Equal("-1", chs[1].GetOldVal(mgr));
            Assert.Equal("7", chs[1].GetNewVal(mgr));
            // A register missing from the table is named by its hex address.
            chs[1].reg = 0x1234;
            Assert.Equal("0x1234", chs[1].CodeToStr(mgr));
        }

        static ArchLoader NewLoader(out ObservableCollection<ArchGridViewModel> hours, out ObservableCollection<EventGridViewModel> events)
        {
            MBRegManager mgr = new MBRegManager();
            hours = new ObservableCollection<ArchGridViewModel>();
            events = new ObservableCollection<EventGridViewModel>();
            // The controller gets null as its second argument, because these loaders are used only
            // to save and open files.
            return new ArchLoader(new ModbusController(mgr.Table, null), mgr, hours, new ObservableCollection<ArchGridViewModel>(),
                new ObservableCollection<ArchGridViewModel>(), events, new ObservableCollection<ChangeGridViewModel>());
        }

        [Fact]
        public void TransportFileOpensWithTheSavedRowsAndSettings()
        {
            ArchLoader saver = NewLoader(out var hours, out var events);
            storedata_t rec = DecodeArchive(Answer(1, ArchRecord(2024031509, 4, 1250.5, 2.5)))[0];
            hours.Add(new ArchGridViewModel(new DateTime(2024, 3, 15, 9, 0, 0), rec));
            events.Add(new EventGridViewModel(new event_t { date = 20240315, time = 93005, code = 2, status = 1 }, DateTime.Now, new MBRegManager()));
            // The test edits the settings that GetResults returns and expects SaveToTransportFile
            // to write those edits, so this must be the loader's own object and not a copy.
            saved_settings_t settings = saver.GetResults().Settings;
            settings.potreb = "Иванов";
            settings.showVrab = 1;
            settings.flowCalibcoefs[3, 1] = 1.5f;
            settings.limits.tOptionMax = TOption.UseConstTemp;
            // GetTempFileName creates an empty file, and finally deletes it even when an assert
            // fails.
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(saver.SaveToTransportFile(file));

                // A second loader with fresh collections shows that the rows come from the file
                // and not from shared state.
                ArchLoader opener = NewLoader(out var hours2, out var events2);
                Assert.True(opener.LoadFromTransportFile(file, out saved_settings_t loaded));
                Assert.Equal("Иванов", loaded.potreb);
                Assert.Equal(1, loaded.showVrab);
                Assert.Equal(1.5f, loaded.flowCalibcoefs[3, 1]);
                Assert.Equal(TOption.UseConstTemp, loaded.limits.tOptionMax);
                ArchGridViewModel row = Assert.Single(hours2);
                Assert.Equal(1250.5, row.Original.vstall);
                Assert.Equal("15.03.2024 09:00", row.Date);
                Assert.Equal("15.03.2024 09:30:05", Assert.Single(events2).Date);
                // The loaded settings are expected to become the opener's own object, not a copy.
                Assert.Same(loaded, opener.GetResults().Settings);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Answer with a count of zero still adds the two header bytes, so skipping them leaves
        /// only the record's bytes.
        /// </summary>
        static byte[] Bytes(params object[] values) => Answer(0, values).Skip(2).ToArray();

        [Fact]
        public void LoadReadsTheChosenSectionsAndTheSettingsFromTheMeter()
        {
            MBRegManager mgr = new MBRegManager();
            FakeMeter meter = new FakeMeter();
            // Eight hour records whose keys count down one hour at a time. The last row must have
            // key 2024031502 (2024031509 minus 7), so the meter's order is kept.
            meter.Records[(int)LoadingContent.hourData] = Enumerable.Range(0, 8).Select(i => Bytes(ArchRecord((uint)(2024031509 - i), 0, 1000 - i, 1))).ToList();
            meter.Records[(int)LoadingContent.eventData] = Enumerable.Range(0, 3).Select(i => Bytes(20240315u, 93000u, (ushort)i, (ushort)1, 0, 0)).ToList();
            // Register words on the fake meter. The year word 2024 is expected to reach the
            // settings as dateiso 20240000, and mb_showvrab is expected to reach showVrab.
            meter.Words[mgr.GetReg("cd_year").addr] = 2024;
            meter.Words[mgr.GetReg("mb_showvrab").addr] = 1;
            var hours = new ObservableCollection<ArchGridViewModel>();
            var days = new ObservableCollection<ArchGridViewModel>();
            var events = new ObservableCollection<EventGridViewModel>();
            ArchLoader loader = new ArchLoader(FakeMeter.Connect(mgr, meter), mgr, hours, days, new ObservableCollection<ArchGridViewModel>(),
                events, new ObservableCollection<ChangeGridViewModel>()) { DoLoadHour = true, DoLoadEvents = true };
            List<LoadingContent> updates = new List<LoadingContent>();
            bool? finished = null;
            // Each of the five counts is 100, above the eight hours and three events the fake
            // meter holds, so every record is read.
            loader.StartLoad(null, (n, max, section) => updates.Add(section), (ok, status) => finished = ok, 100, 100, 100, 100, 100);

            Assert.True(finished);
            Assert.False(loader.IsLoading);
            Assert.Equal(8, hours.Count);
            Assert.Equal(2024031502u, hours.Last().Original.key);
            // No day records were set up or requested.
            Assert.Empty(days);
            Assert.Equal(3, events.Count);
            Assert.Contains(LoadingContent.hourData, updates);
            ArchLoader.Results res = loader.GetResults();
            Assert.Equal("s12", res.Settings.potreb);
            Assert.Equal(1, res.Settings.showVrab);
            Assert.Equal(20240000u, res.Settings.dateiso);
        }

        [Fact]
        public void LoadEndsFalseOnAMeterErrorOrAStop()
        {
            MBRegManager mgr = new MBRegManager();
            // A non-zero ArchiveStatus from the fake meter is expected to end the load with false
            // and pass that status to the finish callback.
            FakeMeter meter = new FakeMeter { ArchiveStatus = 7 };
            meter.Records[(int)LoadingContent.dayData] = Enumerable.Range(0, 20).Select(i => Bytes(ArchRecord(2024031500, 0, 1, 1))).ToList();
            var days = new ObservableCollection<ArchGridViewModel>();
            ArchLoader loader = new ArchLoader(FakeMeter.Connect(mgr, meter), mgr, new ObservableCollection<ArchGridViewModel>(), days,
                new ObservableCollection<ArchGridViewModel>(), new ObservableCollection<EventGridViewModel>(),
                new ObservableCollection<ChangeGridViewModel>()) { DoLoadDay = true };
            (bool, int) result = (true, 0);
            // Only the second count is non-zero; it asks for the twenty day records that the load
            // with DoLoadDay reads.
            loader.StartLoad(null, null, (ok, status) => result = (ok, status), 0, 20, 0, 0, 0);
            Assert.Equal((false, 7), result);

            meter.ArchiveStatus = 0;
            // The progress callback calls Stop on its first update, so the load ends after the
            // first answer. If a record takes the 76 bytes ArchRecord builds, 500 / 76 gives 6
            // rows.
            loader.StartLoad(null, (n, max, section) => loader.Stop(true), (ok, status) => result = (ok, status), 0, 20, 0, 0, 0);
            Assert.False(result.Item1);
            // The stop comes after the first answer, of as many records as fit in 500 bytes.
            Assert.Equal(500 / ArchLoader.ARCH_RECORD_SIZE, days.Count);
        }

        [Fact]
        public void DamagedOrMissingTransportFileIsRefused()
        {
            ArchLoader loader = NewLoader(out var hours, out _);
            string file = Path.GetTempFileName();
            try
            {
                // The JSON breaks off inside a record, so it cannot be parsed.
                File.WriteAllText(file, "{\"version\":1,\"settings\":{\"potreb\":\"x\"},\"hours\":[{\"key\":");
                Assert.False(loader.LoadFromTransportFile(file, out _));
                // Valid JSON with version 2 is expected to be refused, and so is a missing file.
                File.WriteAllText(file, "{\"version\":2,\"settings\":{}}");
                Assert.False(loader.LoadFromTransportFile(file, out _));
                Assert.False(loader.LoadFromTransportFile(file + ".missing", out _));
                // A refused file leaves the rows untouched.
                Assert.Empty(hours);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void JsonValuesFallBackToTheirDefault()
        {
            // GetValue is expected to give the default for a JSON null, for a token of the wrong
            // type such as an array, and for a key that is absent.
            var json = Newtonsoft.Json.Linq.JObject.Parse("{\"error\":3,\"message\":null,\"key\":[1]}");
            Assert.Equal(3, GetValue(json["error"], -1));
            Assert.Equal("", GetValue(json["message"], ""));
            Assert.Equal(-1, GetValue(json["key"], -1));
            Assert.Equal(-1, GetValue(json["absent"], -1));
        }

        [Fact]
        public void BalanceTextDecodesFromHexUcs2()
        {
            // The hex text has a length divisible by four and holds only hex digits, so it
            // decodes. "12.5 RUB" also has length 8, but it is not hex, so FromHexString throws
            // and the text comes back unchanged.
            Assert.Equal("Баланс: 12.5р", SmsEncoder.HexStr2UnicodeStr("04110430043B0430043D0441003A002000310032002E00350440"));
            Assert.Equal("12.5 RUB", SmsEncoder.HexStr2UnicodeStr("12.5 RUB"));
        }

        [Fact]
        public void ArchiveRequestNamesSectionIndexAndCount()
        {
            MBRequest req = CreateArchRequest(1, LoadingContent.eventData, 300, 25);
            Assert.Equal(CMD_READ_ARCHIVE, req.packet.CommandNo);
            // The data is section 3, then index 300 as 0x2C and 0x01, low byte first, then the
            // count 25.
            Assert.Equal(new byte[] { 3, 0x2C, 0x01, 25 }, req.packet.data);
        }
    }
}
