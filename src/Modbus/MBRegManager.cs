/*
 * Keeps a fixed map of Modbus registers for one device layout, indexed both by start address and
 * by text tag, and builds per-type lookup tables from it. The constructor first fills the map and
 * a set of parameter strings, then expands every register into one table entry per unit of its
 * GetBufSize and sorts each table. The tables therefore reflect the map only as it stood at
 * construction. Callers turn a tag into an address with FindAddr or GetReg, collect runs of
 * registers with either GetRegs overload, and read or replace parameter strings through PStrings.
 * Addresses and tags must each be unique across the whole map, because both dictionaries refuse
 * duplicate keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CytaVel.Modbus.MBReg;

namespace CytaVel.Modbus
{
    // ============================ REGISTERS MANAGER ============================

    public class MBRegManager
    {
        /// <summary>
        /// Registers keyed by start address only, not by register type. An input and a holding
        /// register therefore cannot share an address here, even though Modbus keeps separate
        /// address spaces per type. Each AddReg adds one entry here and one in tag2Addr.
        /// </summary>
        private Dictionary<int, MBReg> regs = new Dictionary<int, MBReg>();
        /// <summary>
        /// Reverse index from tag to start address. It uses the default case-sensitive string
        /// comparison, so "cd_Day" would not find "cd_day".
        /// </summary>
        private Dictionary<String, int> tag2Addr = new Dictionary<string, int>();
        /// <summary>
        /// Per-type tables rebuilt only by InitModbusTables, which only the constructor calls.
        /// Later changes to regs are not reflected here.
        /// </summary>
        private MBTable table = new MBTable();
        /// <summary>
        /// Returns the live dictionary, not a copy, so callers can overwrite the values that Init
        /// seeds. Keys are ModbusConsts values cast to int.
        /// </summary>
        public Dictionary<int, String> PStrings { get { return _pstrings; } }
        Dictionary<int, string> _pstrings = new Dictionary<int, string>();
        /// <summary>
        /// Indexes the dictionary directly, so an id that Init did not add throws
        /// KeyNotFoundException instead of returning a default.
        /// </summary>
        public String GetPString(ModbusConsts strId) { return PStrings[(int) strId]; }

        /// <summary>
        /// Order matters: Init must fill regs before InitModbusTables walks it. The other order
        /// would leave every table empty.
        /// </summary>
        public MBRegManager()
        {
            Init();
            InitModbusTables();
        }

        /// <summary>
        /// Private accessor for the same dictionary instance held in regs; callers outside the
        /// class cannot reach it.
        /// </summary>
        Dictionary<int, MBReg> Regs
        {
            get { return regs; }
        }

        /// <summary>
        /// Hands out the single MBTable instance, so edits a caller makes to its lists persist for
        /// every other caller.
        /// </summary>
        public MBTable Table
        {
            get { return table; }
        }

        /// <summary>
        /// Returns the start address for a tag, or -1 when the tag is unknown. Every address Init
        /// registers is positive, so -1 cannot be mistaken for a real register.
        /// </summary>
        public int FindAddr(string tag)
        {
            int res;
            if (!tag2Addr.TryGetValue(tag, out res))
                res = -1;

            return res;
        }

        /// <summary>
        /// Builds the map one register at a time. A duplicate address is reported on the console,
        /// and then Dictionary.Add throws ArgumentException, which aborts the constructor. A
        /// duplicate tag on a fresh address also throws, from the second Add, after the register
        /// has already entered regs.
        /// </summary>
        void AddReg(int addr, RegType rt, DataType dt, String tag)
        {
            if (this.regs.ContainsKey(addr))
            {
                Console.WriteLine("Addr already exists! " + addr);
            }
            // Adding to regs before tag2Addr means that any tag present in tag2Addr has its
            // address present in regs.
            this.regs.Add(addr, new MBReg(addr, rt, dt, tag));
            // The tag becomes the lookup name used by FindAddr, GetReg and both GetRegs overloads.
            this.tag2Addr.Add(tag, addr);
        }

        /// <summary>
        /// Resolves a tag in two steps, tag to address and then address to register, and throws a
        /// plain Exception naming the tag if either step fails. Use FindAddr first when a missing
        /// tag is an expected case.
        /// </summary>
        public MBReg GetReg(String tag)
        {
            int addr = FindAddr(tag);
            if (addr == -1)
            {
                throw new Exception("Register with tag " + tag + " not found");
            }

            // TryGetValue leaves reg as null when the address has no entry, and the null check
            // below turns that into the second exception.
            MBReg reg = null;
            regs.TryGetValue(addr, out reg);

            if (reg == null)
            {
                throw new Exception("Register with tag " + tag + ", addr " + addr + " not found");
            }

            return reg;
        }

        /// <summary>
        /// Walks forward from the tagged register, taking count registers that lie back to back.
        /// Each step advances by the current register's buffer size. For example, "cd_day" with
        /// count 6 gives the Int16 registers 0x7558 to 0x755D. "reg_code_0" with count 5 steps
        /// through 0x2710, 0x2712 and so on to 0x2718, using the 2-address spacing the map gives
        /// dtLong. A count of 0 or less returns an empty list, and a gap in the map ends it early.
        /// </summary>
        public IEnumerable<MBReg> GetRegs(String tag, int count)
        {
            // An unknown starting tag gives null rather than an empty list, so callers must tell
            // the two results apart.
            int addr = FindAddr(tag);
            if (addr == -1)
            {
                return null;
            }

            MBReg reg = null;
            // Each call builds a new list, so callers may modify it without touching the map.
            List<MBReg> res = new List<MBReg>();

            for (int i = 0; i < count; i++)
            {
                // The next register must start exactly where the previous one ends. A gap in the
                // map ends the walk there.
                if (!this.regs.TryGetValue(addr, out reg))
                    break;
                res.Add(reg);
                // The next address comes from the size of the register just read, not from a fixed
                // stride. That lets a run mix Int16, float, long and double entries.
                addr += reg.GetBufSize();
            }

            return res;
        }

        /// <summary>
        /// Collects every register whose start address lies between the two tags' addresses, both
        /// ends included, whatever the register type. For example, "cd_day" to "cd_second" covers
        /// 0x7558 to 0x755D and gives six registers. Either tag missing gives null. If toTag's
        /// address is below fromTag's, the range is empty and so is the result.
        /// </summary>
        public IEnumerable<MBReg> GetRegs(String fromTag, String toTag)
        {
            int addrStart = FindAddr(fromTag);
            if (addrStart == -1)
            {
                return null;
            }

            int addrEnd = FindAddr(toTag);
            if (addrEnd == -1)
            {
                return null;
            }            

            List<MBReg> res = new List<MBReg>();

            // The filter tests start addresses only. The register at toTag is included whole even
            // when its buffer reaches past addrEnd, and a register that starts before addrStart is
            // left out even if it extends into the range. The result follows the dictionary's
            // enumeration order, which the code does not sort.
            var selRegs = from entry in this.regs
            where entry.Key >= addrStart && entry.Key <= addrEnd
                          select entry.Value;

            res.AddRange(selRegs);

            return res;
            
        }

        /// <summary>
        /// Seeds the whole register map and the parameter-string keys. Within each block, a
        /// register's address plus the size its type takes in this listing gives the next address:
        /// 1 after dtInt16, 2 after dtLong and dtFloat, and 4 after dtDouble. For example,
        /// "vall_ctr" is a dtDouble at 0x75F7 and the next entry sits at 0x75FB. Any new entry must
        /// use an address and a tag not already listed, or AddReg throws.
        /// </summary>
        void Init()
        {
            // Five dtLong input registers 2 apart, from 0x2710 to 0x2718, followed directly by the
            // five "mbr_user_lic_" registers from 0x271A to 0x2722. A walk from "reg_code_0"
            // therefore runs on into that second group without a gap.
            AddReg(0x2710, RegType.rtInput, DataType.dtLong, "reg_code_0");
            AddReg(0x2712, RegType.rtInput, DataType.dtLong, "reg_code_1");
            AddReg(0x2714, RegType.rtInput, DataType.dtLong, "reg_code_2");
            AddReg(0x2716, RegType.rtInput, DataType.dtLong, "reg_code_3");
            AddReg(0x2718, RegType.rtInput, DataType.dtLong, "reg_code_4");
            AddReg(0x271A, RegType.rtInput, DataType.dtLong, "mbr_user_lic_0");
            AddReg(0x271C, RegType.rtInput, DataType.dtLong, "mbr_user_lic_1");
            AddReg(0x271E, RegType.rtInput, DataType.dtLong, "mbr_user_lic_2");
            AddReg(0x2720, RegType.rtInput, DataType.dtLong, "mbr_user_lic_3");
            AddReg(0x2722, RegType.rtInput, DataType.dtLong, "mbr_user_lic_4");
            // Two adjacent Int16 inputs that stand apart from the other input blocks.
            AddReg(0x2904, RegType.rtInput, DataType.dtInt16, "mbr_fwupdate_error");
            AddReg(0x2905, RegType.rtInput, DataType.dtInt16, "mbr_fwupdate_set");
            // The main input block begins here and runs with few gaps up to 0x7620, mixing all
            // four data types. Its spacing follows the per-type sizes, so count-based walks
            // through it stay contiguous.
            AddReg(0x7558, RegType.rtInput, DataType.dtInt16, "cd_day");
            AddReg(0x7559, RegType.rtInput, DataType.dtInt16, "cd_month");
            AddReg(0x755A, RegType.rtInput, DataType.dtInt16, "cd_year");
            AddReg(0x755B, RegType.rtInput, DataType.dtInt16, "cd_hour");
            AddReg(0x755C, RegType.rtInput, DataType.dtInt16, "cd_minute");
            AddReg(0x755D, RegType.rtInput, DataType.dtInt16, "cd_second");
            AddReg(0x755E, RegType.rtInput, DataType.dtInt16, "mbr_user_ug");
            AddReg(0x755F, RegType.rtInput, DataType.dtInt16, "mbr_user_al");
            AddReg(0x7560, RegType.rtInput, DataType.dtInt16, "mbr_bat_status");
            AddReg(0x7561, RegType.rtInput, DataType.dtInt16, "mbr_gprsSignalLevelMid");
            AddReg(0x7562, RegType.rtInput, DataType.dtLong, "mbr_fullVersion");
            AddReg(0x7564, RegType.rtInput, DataType.dtLong, "mbr_verionDate");
            AddReg(0x7566, RegType.rtInput, DataType.dtInt16, "mbr_gprsState");
            AddReg(0x7567, RegType.rtInput, DataType.dtInt16, "mbr_archHourlyDaysCount");
            AddReg(0x7568, RegType.rtInput, DataType.dtInt16, "mbr_archDaysCount");
            AddReg(0x7569, RegType.rtInput, DataType.dtInt16, "mbr_archMonthsCount");
            AddReg(0x756A, RegType.rtInput, DataType.dtInt16, "mbr_eventsCount");
            AddReg(0x756B, RegType.rtInput, DataType.dtInt16, "mbr_changesCount");
            AddReg(0x756C, RegType.rtInput, DataType.dtInt16, "mbr_licRegistered");
            AddReg(0x756D, RegType.rtInput, DataType.dtInt16, "mbr_gprsErrors");
            AddReg(0x756E, RegType.rtInput, DataType.dtFloat, "mbr_tempInternal");
            AddReg(0x7570, RegType.rtInput, DataType.dtFloat, "mbr_uncalibratedTemp");
            AddReg(0x7572, RegType.rtInput, DataType.dtFloat, "mbr_tempInternalSaved");
            AddReg(0x7574, RegType.rtInput, DataType.dtFloat, "mbr_vdda");
            AddReg(0x7576, RegType.rtInput, DataType.dtFloat, "mbr_mainBatteryVolt");
            AddReg(0x7578, RegType.rtInput, DataType.dtLong, "mbr_storeErrorsSaved");
            AddReg(0x757A, RegType.rtInput, DataType.dtFloat, "mbr_calibratedTempUnlimited");
            AddReg(0x757C, RegType.rtInput, DataType.dtLong, "mbr_depassDate");
            AddReg(0x757E, RegType.rtInput, DataType.dtLong, "mbr_lastgprsDate");
            AddReg(0x7580, RegType.rtInput, DataType.dtLong, "mbr_lastgprsTime");
            AddReg(0x7582, RegType.rtInput, DataType.dtFloat, "mbr_vbatReserve");
            AddReg(0x7584, RegType.rtInput, DataType.dtInt16, "mbr_depassTime");
            AddReg(0x7585, RegType.rtInput, DataType.dtInt16, "mbr_powerBoosterFailed");
            AddReg(0x7586, RegType.rtInput, DataType.dtInt16, "mbr_menuMode");
            // The first dtDouble in the block: it occupies 0x7587 to 0x758A, so the next register
            // starts at 0x758B.
            AddReg(0x7587, RegType.rtInput, DataType.dtDouble, "mbr_vstStart");
            AddReg(0x758B, RegType.rtInput, DataType.dtLong, "mbr_electroPlomba");
            AddReg(0x758D, RegType.rtInput, DataType.dtLong, "mbr_restartCount");
            AddReg(0x758F, RegType.rtInput, DataType.dtLong, "mbr_procId0");
            AddReg(0x7591, RegType.rtInput, DataType.dtLong, "mbr_procId1");
            AddReg(0x7593, RegType.rtInput, DataType.dtLong, "mbr_procId2");
            AddReg(0x7595, RegType.rtInput, DataType.dtLong, "mbr_randomGrd");
            AddReg(0x7597, RegType.rtInput, DataType.dtFloat, "mbr_calibpt0");
            AddReg(0x7599, RegType.rtInput, DataType.dtFloat, "mbr_calibpt1");
            AddReg(0x759B, RegType.rtInput, DataType.dtLong, "mbr_stats_gprsSendCount");
            AddReg(0x759D, RegType.rtInput, DataType.dtLong, "mbr_stats_timeDispNewBat");
            AddReg(0x759F, RegType.rtInput, DataType.dtLong, "mbr_stats_timeGprsNewBat");
            AddReg(0x75A1, RegType.rtInput, DataType.dtLong, "mbr_stats_timeBleActiveNewBat");
            AddReg(0x75A3, RegType.rtInput, DataType.dtLong, "mbr_stats_gprsSendErr");
            AddReg(0x75A5, RegType.rtInput, DataType.dtLong, "mbr_stats_gprsSendOk");
            AddReg(0x75A7, RegType.rtInput, DataType.dtLong, "mbr_stats_timeDisp");
            AddReg(0x75A9, RegType.rtInput, DataType.dtLong, "mbr_stats_timeGprs");
            AddReg(0x75AB, RegType.rtInput, DataType.dtFloat, "mbr_stats_timeLeft");
            AddReg(0x75AD, RegType.rtInput, DataType.dtLong, "mbr_stats_timeNewBat");
            AddReg(0x75AF, RegType.rtInput, DataType.dtLong, "mbr_stats_timeBleActive");
            AddReg(0x75B1, RegType.rtInput, DataType.dtLong, "mbr_stats_timeTotal");
            AddReg(0x75B3, RegType.rtInput, DataType.dtFloat, "mbr_vbatOst");
            AddReg(0x75B5, RegType.rtInput, DataType.dtInt16, "mbr_gprsWorking");
            AddReg(0x75B6, RegType.rtInput, DataType.dtInt16, "mbr_bleWorking");
            AddReg(0x75B7, RegType.rtInput, DataType.dtInt16, "mbr_ctrType");
            AddReg(0x75B8, RegType.rtInput, DataType.dtLong, "mbr_serialNum");
            AddReg(0x75BA, RegType.rtInput, DataType.dtDouble, "mbr_vstEnd");
            AddReg(0x75BE, RegType.rtInput, DataType.dtFloat, "mbr_povTimeElapsed");
            AddReg(0x75C0, RegType.rtInput, DataType.dtInt16, "mbr_pov_mode");
            AddReg(0x75C1, RegType.rtInput, DataType.dtInt16, "mbr_pov_state");
            AddReg(0x75C2, RegType.rtInput, DataType.dtLong, "mbr_srv_nextts");
            AddReg(0x75C4, RegType.rtInput, DataType.dtInt16, "mbr_srv_sendstate");
            AddReg(0x75C5, RegType.rtInput, DataType.dtInt16, "mbr_srv_retry");
            AddReg(0x75C6, RegType.rtInput, DataType.dtFloat, "iv_t");
            AddReg(0x75C8, RegType.rtInput, DataType.dtFloat, "iv_p");
            AddReg(0x75CA, RegType.rtInput, DataType.dtFloat, "iv_ksgf");
            AddReg(0x75CC, RegType.rtInput, DataType.dtDouble, "iv_vst");
            AddReg(0x75D0, RegType.rtInput, DataType.dtLong, "iv_errors");
            AddReg(0x75D2, RegType.rtInput, DataType.dtDouble, "iv_vsterr");
            AddReg(0x75D6, RegType.rtInput, DataType.dtInt16, "mbr_simDetect");
            AddReg(0x75D7, RegType.rtInput, DataType.dtFloat, "iv_flowst");
            AddReg(0x75D9, RegType.rtInput, DataType.dtDouble, "iv_v");
            AddReg(0x75DD, RegType.rtInput, DataType.dtLong, "mbr_stats_timeBleSleep");
            AddReg(0x75DF, RegType.rtInput, DataType.dtLong, "mbr_stats_timeBleSleepNewBat");
            AddReg(0x75E1, RegType.rtInput, DataType.dtInt16, "mbr_depassState");
            AddReg(0x75E2, RegType.rtInput, DataType.dtInt16, "mbr_magnetPin");
            AddReg(0x75E3, RegType.rtInput, DataType.dtFloat, "mbr_mainbatcalibpt0");
            AddReg(0x75E5, RegType.rtInput, DataType.dtFloat, "mbr_mainbatcalibpt1");
            AddReg(0x75E7, RegType.rtInput, DataType.dtFloat, "mbr_resbatcalibpt0");
            AddReg(0x75E9, RegType.rtInput, DataType.dtFloat, "mbr_resbatcalibpt1");
            AddReg(0x75EB, RegType.rtInput, DataType.dtInt16, "mbr_viewstate");
            AddReg(0x75EC, RegType.rtInput, DataType.dtFloat, "mbr_vbatmainuncalib");
            AddReg(0x75EE, RegType.rtInput, DataType.dtFloat, "mbr_vbatresuncalib");
            AddReg(0x75F0, RegType.rtInput, DataType.dtFloat, "mbr_vbatmaincalib");
            AddReg(0x75F2, RegType.rtInput, DataType.dtFloat, "mbr_vbatrescalib");
            AddReg(0x75F4, RegType.rtInput, DataType.dtFloat, "mbr_startBatSize");
            AddReg(0x75F6, RegType.rtInput, DataType.dtInt16, "mbr_jsonHdrVer");
            AddReg(0x75F7, RegType.rtInput, DataType.dtDouble, "vall_ctr");
            AddReg(0x75FB, RegType.rtInput, DataType.dtDouble, "vstall_ctr");
            AddReg(0x75FF, RegType.rtInput, DataType.dtDouble, "vsterrall_ctr");
            AddReg(0x7603, RegType.rtInput, DataType.dtInt16, "mbr_valveState");
            AddReg(0x7604, RegType.rtInput, DataType.dtLong, "mbr_bootVer");
            AddReg(0x7606, RegType.rtInput, DataType.dtLong, "mbr_bootDate");
            AddReg(0x7608, RegType.rtInput, DataType.dtLong, "mbr_mqtt_nextts");
            AddReg(0x760A, RegType.rtInput, DataType.dtInt16, "mbr_mqtt_sendstate");
            AddReg(0x760B, RegType.rtInput, DataType.dtInt16, "mbr_mqtt_retry");
            AddReg(0x760C, RegType.rtInput, DataType.dtInt16, "mbr_hwversion");
            AddReg(0x760D, RegType.rtInput, DataType.dtFloat, "mbr_lastFlowUncalib");
            AddReg(0x760F, RegType.rtInput, DataType.dtFloat, "mbr_kimp");
            AddReg(0x7611, RegType.rtInput, DataType.dtFloat, "mbr_kimpUncalib");
            AddReg(0x7613, RegType.rtInput, DataType.dtFloat, "mbr_patm");
            AddReg(0x7615, RegType.rtInput, DataType.dtFloat, "mbr_lastFlowCalib");
            AddReg(0x7617, RegType.rtInput, DataType.dtInt16, "mbr_valve_open_timer");
            AddReg(0x7618, RegType.rtInput, DataType.dtInt16, "mbr_cur_powerboosterfailed");
            AddReg(0x7619, RegType.rtInput, DataType.dtInt16, "mbr_cur_btn1state");
            AddReg(0x761A, RegType.rtInput, DataType.dtInt16, "mbr_cur_btn2state");
            AddReg(0x761B, RegType.rtInput, DataType.dtInt16, "mbr_cur_poverkaModeTimer");
            AddReg(0x761C, RegType.rtInput, DataType.dtLong, "mbr_gascloud_nextts");
            AddReg(0x761E, RegType.rtInput, DataType.dtInt16, "mbr_gascloud_sendstate");
            AddReg(0x761F, RegType.rtInput, DataType.dtInt16, "mbr_gascloud_retry");
            AddReg(0x7620, RegType.rtInput, DataType.dtInt16, "mbr_sup_pwd_retry_ctr");
            // Three dtDouble registers 4 apart, from 0x7828 to 0x7830, separate from the main
            // block.
            AddReg(0x7828, RegType.rtInput, DataType.dtDouble, "vall_ctr2");
            AddReg(0x782C, RegType.rtInput, DataType.dtDouble, "vstall_ctr2");
            AddReg(0x7830, RegType.rtInput, DataType.dtDouble, "vsterrall_ctr2");
            // Six blocks follow with the prefixes ch_, lh_, cd_, ld_, cm_ and lm_. Each has the
            // same eleven registers in the same order and spans 0x24 addresses. The blocks start
            // 0x64 apart at 0x79E0, 0x7A44, 0x7AA8, 0x7B0C, 0x7B70 and 0x7BD4. Within any block
            // the same tag suffix sits at the same offset from the block start, for example
            // "_errors" at +0x14: 0x79F4 for ch_ and 0x7A58 for lh_.
            AddReg(0x79E0, RegType.rtInput, DataType.dtDouble, "ch_t");
            AddReg(0x79E4, RegType.rtInput, DataType.dtDouble, "ch_p");
            AddReg(0x79E8, RegType.rtInput, DataType.dtDouble, "ch_ksgf");
            AddReg(0x79EC, RegType.rtInput, DataType.dtDouble, "ch_vst");
            AddReg(0x79F0, RegType.rtInput, DataType.dtDouble, "ch_vsterr");
            AddReg(0x79F4, RegType.rtInput, DataType.dtLong, "ch_errors");
            AddReg(0x79F6, RegType.rtInput, DataType.dtDouble, "ch_v");
            AddReg(0x79FA, RegType.rtInput, DataType.dtDouble, "ch_biostime");
            AddReg(0x79FE, RegType.rtInput, DataType.dtLong, "ch_magnetOvertime");
            AddReg(0x7A00, RegType.rtInput, DataType.dtLong, "ch_flowOvertime");
            AddReg(0x7A02, RegType.rtInput, DataType.dtLong, "ch_tempOvertime");
            AddReg(0x7A44, RegType.rtInput, DataType.dtDouble, "lh_t");
            AddReg(0x7A48, RegType.rtInput, DataType.dtDouble, "lh_p");
            AddReg(0x7A4C, RegType.rtInput, DataType.dtDouble, "lh_ksgf");
            AddReg(0x7A50, RegType.rtInput, DataType.dtDouble, "lh_vst");
            AddReg(0x7A54, RegType.rtInput, DataType.dtDouble, "lh_vsterr");
            AddReg(0x7A58, RegType.rtInput, DataType.dtLong, "lh_errors");
            AddReg(0x7A5A, RegType.rtInput, DataType.dtDouble, "lh_v");
            AddReg(0x7A5E, RegType.rtInput, DataType.dtDouble, "lh_biostime");
            AddReg(0x7A62, RegType.rtInput, DataType.dtLong, "lh_magnetOvertime");
            AddReg(0x7A64, RegType.rtInput, DataType.dtLong, "lh_flowOvertime");
            AddReg(0x7A66, RegType.rtInput, DataType.dtLong, "lh_tempOvertime");
            AddReg(0x7AA8, RegType.rtInput, DataType.dtDouble, "cd_t");
            AddReg(0x7AAC, RegType.rtInput, DataType.dtDouble, "cd_p");
            AddReg(0x7AB0, RegType.rtInput, DataType.dtDouble, "cd_ksgf");
            AddReg(0x7AB4, RegType.rtInput, DataType.dtDouble, "cd_vst");
            AddReg(0x7AB8, RegType.rtInput, DataType.dtDouble, "cd_vsterr");
            AddReg(0x7ABC, RegType.rtInput, DataType.dtLong, "cd_errors");
            AddReg(0x7ABE, RegType.rtInput, DataType.dtDouble, "cd_v");
            AddReg(0x7AC2, RegType.rtInput, DataType.dtDouble, "cd_biostime");
            AddReg(0x7AC6, RegType.rtInput, DataType.dtLong, "cd_magnetOvertime");
            AddReg(0x7AC8, RegType.rtInput, DataType.dtLong, "cd_flowOvertime");
            AddReg(0x7ACA, RegType.rtInput, DataType.dtLong, "cd_tempOvertime");
            AddReg(0x7B0C, RegType.rtInput, DataType.dtDouble, "ld_t");
            AddReg(0x7B10, RegType.rtInput, DataType.dtDouble, "ld_p");
            AddReg(0x7B14, RegType.rtInput, DataType.dtDouble, "ld_ksgf");
            AddReg(0x7B18, RegType.rtInput, DataType.dtDouble, "ld_vst");
            AddReg(0x7B1C, RegType.rtInput, DataType.dtDouble, "ld_vsterr");
            AddReg(0x7B20, RegType.rtInput, DataType.dtLong, "ld_errors");
            AddReg(0x7B22, RegType.rtInput, DataType.dtDouble, "ld_v");
            AddReg(0x7B26, RegType.rtInput, DataType.dtDouble, "ld_biostime");
            AddReg(0x7B2A, RegType.rtInput, DataType.dtLong, "ld_magnetOvertime");
            AddReg(0x7B2C, RegType.rtInput, DataType.dtLong, "ld_flowOvertime");
            AddReg(0x7B2E, RegType.rtInput, DataType.dtLong, "ld_tempOvertime");
            AddReg(0x7B70, RegType.rtInput, DataType.dtDouble, "cm_t");
            AddReg(0x7B74, RegType.rtInput, DataType.dtDouble, "cm_p");
            AddReg(0x7B78, RegType.rtInput, DataType.dtDouble, "cm_ksgf");
            AddReg(0x7B7C, RegType.rtInput, DataType.dtDouble, "cm_vst");
            AddReg(0x7B80, RegType.rtInput, DataType.dtDouble, "cm_vsterr");
            AddReg(0x7B84, RegType.rtInput, DataType.dtLong, "cm_errors");
            AddReg(0x7B86, RegType.rtInput, DataType.dtDouble, "cm_v");
            AddReg(0x7B8A, RegType.rtInput, DataType.dtDouble, "cm_biostime");
            AddReg(0x7B8E, RegType.rtInput, DataType.dtLong, "cm_magnetOvertime");
            AddReg(0x7B90, RegType.rtInput, DataType.dtLong, "cm_flowOvertime");
            AddReg(0x7B92, RegType.rtInput, DataType.dtLong, "cm_tempOvertime");
            AddReg(0x7BD4, RegType.rtInput, DataType.dtDouble, "lm_t");
            AddReg(0x7BD8, RegType.rtInput, DataType.dtDouble, "lm_p");
            AddReg(0x7BDC, RegType.rtInput, DataType.dtDouble, "lm_ksgf");
            AddReg(0x7BE0, RegType.rtInput, DataType.dtDouble, "lm_vst");
            AddReg(0x7BE4, RegType.rtInput, DataType.dtDouble, "lm_vsterr");
            AddReg(0x7BE8, RegType.rtInput, DataType.dtLong, "lm_errors");
            AddReg(0x7BEA, RegType.rtInput, DataType.dtDouble, "lm_v");
            AddReg(0x7BEE, RegType.rtInput, DataType.dtDouble, "lm_biostime");
            AddReg(0x7BF2, RegType.rtInput, DataType.dtLong, "lm_magnetOvertime");
            AddReg(0x7BF4, RegType.rtInput, DataType.dtLong, "lm_flowOvertime");
            AddReg(0x7BF6, RegType.rtInput, DataType.dtLong, "lm_tempOvertime");
            // Twenty-four consecutive Int16 holding registers from 0x1F40 to 0x1F57, each one
            // address after the last, so GetRegs("auth_input_type", 24) can take the whole group.
            AddReg(0x1F40, RegType.rtHolding, DataType.dtInt16, "auth_input_type");
            AddReg(0x1F41, RegType.rtHolding, DataType.dtInt16, "auth_input_passw1");
            AddReg(0x1F42, RegType.rtHolding, DataType.dtInt16, "auth_input_passw2");
            AddReg(0x1F43, RegType.rtHolding, DataType.dtInt16, "auth_input_passw3");
            AddReg(0x1F44, RegType.rtHolding, DataType.dtInt16, "auth_input_passw4");
            AddReg(0x1F45, RegType.rtHolding, DataType.dtInt16, "auth_input_passw5");
            AddReg(0x1F46, RegType.rtHolding, DataType.dtInt16, "auth_input_passw6");
            AddReg(0x1F47, RegType.rtHolding, DataType.dtInt16, "auth_input_passw7");
            AddReg(0x1F48, RegType.rtHolding, DataType.dtInt16, "auth_input_passw8");
            AddReg(0x1F49, RegType.rtHolding, DataType.dtInt16, "auth_apply_passw");
            AddReg(0x1F4A, RegType.rtHolding, DataType.dtInt16, "auth_change_type");
            AddReg(0x1F4B, RegType.rtHolding, DataType.dtInt16, "auth_change_passw1");
            AddReg(0x1F4C, RegType.rtHolding, DataType.dtInt16, "auth_change_passw2");
            AddReg(0x1F4D, RegType.rtHolding, DataType.dtInt16, "auth_change_passw3");
            AddReg(0x1F4E, RegType.rtHolding, DataType.dtInt16, "auth_change_passw4");
            AddReg(0x1F4F, RegType.rtHolding, DataType.dtInt16, "auth_change_passw5");
            AddReg(0x1F50, RegType.rtHolding, DataType.dtInt16, "auth_change_passw6");
            AddReg(0x1F51, RegType.rtHolding, DataType.dtInt16, "auth_change_passw7");
            AddReg(0x1F52, RegType.rtHolding, DataType.dtInt16, "auth_change_passw8");
            AddReg(0x1F53, RegType.rtHolding, DataType.dtInt16, "auth_apply_change_passw");
            AddReg(0x1F54, RegType.rtHolding, DataType.dtInt16, "auth_input_result");
            AddReg(0x1F55, RegType.rtHolding, DataType.dtInt16, "auth_change_result");
            AddReg(0x1F56, RegType.rtHolding, DataType.dtInt16, "auth_user_group");
            AddReg(0x1F57, RegType.rtHolding, DataType.dtInt16, "auth_access_level");
            // Nine consecutive Int16 holding registers from 0x25E4 to 0x25EC.
            AddReg(0x25E4, RegType.rtHolding, DataType.dtInt16, "dt_change_type");
            AddReg(0x25E5, RegType.rtHolding, DataType.dtInt16, "dt_change_year");
            AddReg(0x25E6, RegType.rtHolding, DataType.dtInt16, "dt_change_month");
            AddReg(0x25E7, RegType.rtHolding, DataType.dtInt16, "dt_change_day");
            AddReg(0x25E8, RegType.rtHolding, DataType.dtInt16, "dt_change_hour");
            AddReg(0x25E9, RegType.rtHolding, DataType.dtInt16, "dt_change_minute");
            AddReg(0x25EA, RegType.rtHolding, DataType.dtInt16, "dt_change_second");
            AddReg(0x25EB, RegType.rtHolding, DataType.dtInt16, "dt_change_apply");
            AddReg(0x25EC, RegType.rtHolding, DataType.dtInt16, "dt_change_error");
            // Holding block at 0x9C40 mixing dtFloat, dtInt16 and dtLong. Addresses here follow
            // the per-type spacing, so inserting or widening an entry means shifting every entry
            // after it.
            AddReg(0x9C40, RegType.rtHolding, DataType.dtFloat, "mb_p");
            AddReg(0x9C42, RegType.rtHolding, DataType.dtFloat, "mb_ksgf");
            AddReg(0x9C44, RegType.rtHolding, DataType.dtFloat, "mb_terrMin");
            AddReg(0x9C46, RegType.rtHolding, DataType.dtFloat, "mb_terrMax");
            AddReg(0x9C48, RegType.rtHolding, DataType.dtFloat, "mb_tMin");
            AddReg(0x9C4A, RegType.rtHolding, DataType.dtFloat, "mb_tMax");
            AddReg(0x9C4C, RegType.rtHolding, DataType.dtFloat, "mb_pMin");
            AddReg(0x9C4E, RegType.rtHolding, DataType.dtFloat, "mb_pMax");
            AddReg(0x9C50, RegType.rtHolding, DataType.dtInt16, "mb_contractHour");
            AddReg(0x9C51, RegType.rtHolding, DataType.dtInt16, "mb_contractDay");
            AddReg(0x9C52, RegType.rtHolding, DataType.dtFloat, "mb_qcTerm");
            AddReg(0x9C54, RegType.rtHolding, DataType.dtInt16, "mb_magnetOption");
            AddReg(0x9C55, RegType.rtHolding, DataType.dtInt16, "mb_tOptionMin");
            AddReg(0x9C56, RegType.rtHolding, DataType.dtInt16, "mb_tOptionMax");
            AddReg(0x9C57, RegType.rtHolding, DataType.dtInt16, "mb_lcdAlwaysOn");
            AddReg(0x9C58, RegType.rtHolding, DataType.dtInt16, "mb_lcdRotateOn");
            AddReg(0x9C59, RegType.rtHolding, DataType.dtFloat, "mb_kimpA");
            AddReg(0x9C5B, RegType.rtHolding, DataType.dtFloat, "mb_kimpB");
            AddReg(0x9C5D, RegType.rtHolding, DataType.dtFloat, "mb_kimpC");
            AddReg(0x9C5F, RegType.rtHolding, DataType.dtFloat, "mb_flowMin");
            AddReg(0x9C61, RegType.rtHolding, DataType.dtFloat, "mb_flowMax");
            AddReg(0x9C63, RegType.rtHolding, DataType.dtLong, "mb_serialNum");
            AddReg(0x9C65, RegType.rtHolding, DataType.dtFloat, "mb_flowSense");
            AddReg(0x9C67, RegType.rtHolding, DataType.dtInt16, "mb_temperMeasTime");
            AddReg(0x9C68, RegType.rtHolding, DataType.dtLong, "mb_poverkaDate");
            AddReg(0x9C6A, RegType.rtHolding, DataType.dtFloat, "mb_calResist");
            AddReg(0x9C6C, RegType.rtHolding, DataType.dtInt16, "mb_showvrab");
            AddReg(0x9C6D, RegType.rtHolding, DataType.dtInt16, "mb_gprsSignalMin");
            AddReg(0x9C6E, RegType.rtHolding, DataType.dtInt16, "mb_gprsTempMin");
            AddReg(0x9C6F, RegType.rtHolding, DataType.dtFloat, "mb_tempInternalOffset");
            AddReg(0x9C71, RegType.rtHolding, DataType.dtInt16, "mb_ctrType");
            AddReg(0x9C72, RegType.rtHolding, DataType.dtLong, "mb_fwUpdateSize");
            AddReg(0x9C74, RegType.rtHolding, DataType.dtInt16, "mb_fwUpdateFlag");
            AddReg(0x9C75, RegType.rtHolding, DataType.dtInt16, "mb_pov_mode");
            AddReg(0x9C76, RegType.rtHolding, DataType.dtInt16, "mb_pov_timemax");
            AddReg(0x9C77, RegType.rtHolding, DataType.dtFloat, "mb_pov_vmax");
            AddReg(0x9C79, RegType.rtHolding, DataType.dtInt16, "mb_pov_state");
            AddReg(0x9C7A, RegType.rtHolding, DataType.dtInt16, "mb_flowMinOption");
            AddReg(0x9C7C, RegType.rtHolding, DataType.dtInt16, "mb_valveType");
            AddReg(0x9C7D, RegType.rtHolding, DataType.dtInt16, "mb_valvePolType");
            AddReg(0x9C7E, RegType.rtHolding, DataType.dtInt16, "mb_stats_gprsMaxSendCount");
            AddReg(0x9C7F, RegType.rtHolding, DataType.dtFloat, "mb_stats_maxBatteryCap");
            AddReg(0x9C81, RegType.rtHolding, DataType.dtFloat, "mb_stats_tokBase");
            AddReg(0x9C83, RegType.rtHolding, DataType.dtFloat, "mb_stats_tokDisp");
            AddReg(0x9C85, RegType.rtHolding, DataType.dtFloat, "mb_stats_tokBleActive");
            AddReg(0x9C87, RegType.rtHolding, DataType.dtFloat, "mb_rtcDiff");
            AddReg(0x9C89, RegType.rtHolding, DataType.dtFloat, "mb_stats_tokBleSleep");
            AddReg(0x9C8B, RegType.rtHolding, DataType.dtInt16, "mb_gprs_log_failed");
            AddReg(0x9C8C, RegType.rtHolding, DataType.dtInt16, "mb_gprs_home_server_enabled");
            AddReg(0x9C8D, RegType.rtHolding, DataType.dtInt16, "mb_gprs_mqtt_server_enabled");
            AddReg(0x9C8E, RegType.rtHolding, DataType.dtInt16, "mb_monitor_gas");
            AddReg(0x9C8F, RegType.rtHolding, DataType.dtInt16, "mb_sys_use_flowCalib");
            // Fourteen dtFloat holding registers in pairs "_N_0" and "_N_1" for N from 0 to 6,
            // each 2 apart, from 0x9C90 to 0x9CAA.
            AddReg(0x9C90, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_0_0");
            AddReg(0x9C92, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_0_1");
            AddReg(0x9C94, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_1_0");
            AddReg(0x9C96, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_1_1");
            AddReg(0x9C98, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_2_0");
            AddReg(0x9C9A, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_2_1");
            AddReg(0x9C9C, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_3_0");
            AddReg(0x9C9E, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_3_1");
            AddReg(0x9CA0, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_4_0");
            AddReg(0x9CA2, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_4_1");
            AddReg(0x9CA4, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_5_0");
            AddReg(0x9CA6, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_5_1");
            AddReg(0x9CA8, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_6_0");
            AddReg(0x9CAA, RegType.rtHolding, DataType.dtFloat, "mb_flowCalib_6_1");
            AddReg(0x9CAC, RegType.rtHolding, DataType.dtInt16, "mb_patm_meas");
            AddReg(0x9CAD, RegType.rtHolding, DataType.dtFloat, "mb_sys_bmp280_calibP_k");
            AddReg(0x9CAF, RegType.rtHolding, DataType.dtFloat, "mb_sys_bmp280_calibP_b");
            AddReg(0x9CB1, RegType.rtHolding, DataType.dtFloat, "mb_sys_bmp280_calibT_k");
            AddReg(0x9CB3, RegType.rtHolding, DataType.dtFloat, "mb_sys_bmp280_calibT_b");
            AddReg(0x9CB5, RegType.rtHolding, DataType.dtInt16, "mb_sys_valve_open_timer_max");
            AddReg(0x9CB6, RegType.rtHolding, DataType.dtFloat, "mb_sys_vbat1_min_detect");
            AddReg(0x9CB8, RegType.rtHolding, DataType.dtFloat, "mb_sys_vbat2_min_detect");
            AddReg(0x9CBA, RegType.rtHolding, DataType.dtInt16, "mb_mqtt_usetls");
            AddReg(0x9CBB, RegType.rtHolding, DataType.dtInt16, "mb_mqtt_authtype");
            AddReg(0x9CBC, RegType.rtHolding, DataType.dtInt16, "mb_mqtt_cert_size0");
            AddReg(0x9CBD, RegType.rtHolding, DataType.dtInt16, "mb_mqtt_cert_size1");
            AddReg(0x9CBE, RegType.rtHolding, DataType.dtInt16, "mb_mqtt_cert_size2");
            AddReg(0x9CBF, RegType.rtHolding, DataType.dtInt16, "mb_gprs_force_use_gprs");
            AddReg(0x9CC0, RegType.rtHolding, DataType.dtInt16, "mb_gprs_gascloud_enabled");
            AddReg(0x9CC1, RegType.rtHolding, DataType.dtInt16, "mb_sup_pwd_change_limiter_enabled");
            AddReg(0x9CC2, RegType.rtHolding, DataType.dtInt16, "mb_gprs_log_success");
            // Five dtLong holding registers 2 apart, from 0x9DD0 to 0x9DD8. Their tags share the
            // suffixes of the "mbr_user_lic_" input registers but sit in a separate address range.
            AddReg(0x9DD0, RegType.rtHolding, DataType.dtLong, "user_lic_0");
            AddReg(0x9DD2, RegType.rtHolding, DataType.dtLong, "user_lic_1");
            AddReg(0x9DD4, RegType.rtHolding, DataType.dtLong, "user_lic_2");
            AddReg(0x9DD6, RegType.rtHolding, DataType.dtLong, "user_lic_3");
            AddReg(0x9DD8, RegType.rtHolding, DataType.dtLong, "user_lic_4");
            // Coils are listed with dtInt16. This entry stands alone at 0x03E8, while the rest run
            // one address apart from 0x0FA1 to 0x0FD6, fifty-four in all.
            AddReg(0x03E8, RegType.rtCoil, DataType.dtInt16, "fProcessLic");
            AddReg(0x0FA1, RegType.rtCoil, DataType.dtInt16, "fSaveSettings");
            AddReg(0x0FA2, RegType.rtCoil, DataType.dtInt16, "fCalibMainBat0");
            AddReg(0x0FA3, RegType.rtCoil, DataType.dtInt16, "fClearFLASH");
            AddReg(0x0FA4, RegType.rtCoil, DataType.dtInt16, "fClearARCH");
            AddReg(0x0FA5, RegType.rtCoil, DataType.dtInt16, "fSaveSystemSettings");
            AddReg(0x0FA6, RegType.rtCoil, DataType.dtInt16, "fResetCalibrationCoefs");
            AddReg(0x0FA7, RegType.rtCoil, DataType.dtInt16, "fForceSend");
            AddReg(0x0FA8, RegType.rtCoil, DataType.dtInt16, "fCalibTemp0");
            AddReg(0x0FA9, RegType.rtCoil, DataType.dtInt16, "fCalibTemp1");
            AddReg(0x0FAA, RegType.rtCoil, DataType.dtInt16, "fTestLCD");
            AddReg(0x0FAB, RegType.rtCoil, DataType.dtInt16, "fResetMagnetDetected");
            AddReg(0x0FAC, RegType.rtCoil, DataType.dtInt16, "fResetBoxOpened");
            AddReg(0x0FAD, RegType.rtCoil, DataType.dtInt16, "fResetMaxFlowDetected");
            AddReg(0x0FAE, RegType.rtCoil, DataType.dtInt16, "fResetTempLimitDetected");
            AddReg(0x0FAF, RegType.rtCoil, DataType.dtInt16, "fResetInvalidADCDetected");
            AddReg(0x0FB0, RegType.rtCoil, DataType.dtInt16, "fResetCalibErrDetected");
            AddReg(0x0FB1, RegType.rtCoil, DataType.dtInt16, "fChangePoverka");
            AddReg(0x0FB2, RegType.rtCoil, DataType.dtInt16, "fResetStats");
            AddReg(0x0FB3, RegType.rtCoil, DataType.dtInt16, "fForcePoverkaPoint");
            AddReg(0x0FB4, RegType.rtCoil, DataType.dtInt16, "fSoftReset");
            AddReg(0x0FB5, RegType.rtCoil, DataType.dtInt16, "fResetMemoryError");
            AddReg(0x0FB6, RegType.rtCoil, DataType.dtInt16, "fResetMinFlowDetected");
            AddReg(0x0FB7, RegType.rtCoil, DataType.dtInt16, "fCalibMainBat1");
            AddReg(0x0FB8, RegType.rtCoil, DataType.dtInt16, "fForceMeasTemp");
            AddReg(0x0FB9, RegType.rtCoil, DataType.dtInt16, "fCalibResBat0");
            AddReg(0x0FBA, RegType.rtCoil, DataType.dtInt16, "fCalibResBat1");
            AddReg(0x0FBB, RegType.rtCoil, DataType.dtInt16, "fPoverkaManualStop");
            AddReg(0x0FBC, RegType.rtCoil, DataType.dtInt16, "fStartPoverkaCounter");
            AddReg(0x0FBD, RegType.rtCoil, DataType.dtInt16, "fCancelPoverkaCounter");
            AddReg(0x0FBE, RegType.rtCoil, DataType.dtInt16, "fResetBox2Opened");
            AddReg(0x0FBF, RegType.rtCoil, DataType.dtInt16, "fLogout");
            AddReg(0x0FC0, RegType.rtCoil, DataType.dtInt16, "fForceBalance");
            AddReg(0x0FC1, RegType.rtCoil, DataType.dtInt16, "fResetMainBatCalibCoefs");
            AddReg(0x0FC2, RegType.rtCoil, DataType.dtInt16, "fRtcCalibApply");
            AddReg(0x0FC3, RegType.rtCoil, DataType.dtInt16, "fResetResBatCalibCoefs");
            AddReg(0x0FC4, RegType.rtCoil, DataType.dtInt16, "fValveOpen");
            AddReg(0x0FC5, RegType.rtCoil, DataType.dtInt16, "fValveClose");
            AddReg(0x0FC6, RegType.rtCoil, DataType.dtInt16, "fResetGasDetected");
            AddReg(0x0FC7, RegType.rtCoil, DataType.dtInt16, "fSaveFlowCalibCoefs");
            AddReg(0x0FC8, RegType.rtCoil, DataType.dtInt16, "fUpdateCert0");
            AddReg(0x0FC9, RegType.rtCoil, DataType.dtInt16, "fUpdateCert1");
            AddReg(0x0FCA, RegType.rtCoil, DataType.dtInt16, "fUpdateCert2");
            AddReg(0x0FCB, RegType.rtCoil, DataType.dtInt16, "fCertSizeSave");
            AddReg(0x0FCC, RegType.rtCoil, DataType.dtInt16, "fValveBtnPush");
            AddReg(0x0FCD, RegType.rtCoil, DataType.dtInt16, "fGasBtnPush");
            AddReg(0x0FCE, RegType.rtCoil, DataType.dtInt16, "fCancelGprsSend");
            AddReg(0x0FCF, RegType.rtCoil, DataType.dtInt16, "fForceGetIp");
            AddReg(0x0FD0, RegType.rtCoil, DataType.dtInt16, "fSelfTurnOffBle");
            AddReg(0x0FD1, RegType.rtCoil, DataType.dtInt16, "fResetClosedValveFlowDetected");
            AddReg(0x0FD2, RegType.rtCoil, DataType.dtInt16, "fResetSupRetryCounter");
            AddReg(0x0FD3, RegType.rtCoil, DataType.dtInt16, "fResetInvalidPressDetected");
            AddReg(0x0FD4, RegType.rtCoil, DataType.dtInt16, "fFastModemTest");
            // Not known from the code: the next free addresses after the block above.
            AddReg(0x0FD5, RegType.rtCoil, DataType.dtInt16, "fBatteryReset");
            AddReg(0x0FD6, RegType.rtCoil, DataType.dtInt16, "fStartPoverka");

            // Parameter strings are keyed by ModbusConsts values cast to int, and each starts
            // empty. If two of these constants shared a value, the second Add would throw
            // ArgumentException during construction.
            _pstrings.Add((int) ModbusConsts.P_STRING_APN_NAME, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_APN_USER, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_APN_PWD, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MODEM_FW, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_CONSUMER, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_PIN_CODE, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_LOCATION, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_OWN_IP_ADDR, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_HTTP_HOST, "");
            // Entries without the P_STRING_ prefix live in the same dictionary and are read the
            // same way through GetPString.
            _pstrings.Add((int) ModbusConsts.WarningTempDepassCond, "");
            _pstrings.Add((int) ModbusConsts.WarningTempBelowCond, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_IMEI, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_IMEI2, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_USSD, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MODEM_LOG, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MODEM_STAT, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_HOST, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_CLIENTID, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_USER, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_PWD, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_OPERATOR, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_BALANCE, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_CONNECT_REASON, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_GASCLOUD_HOST, "");
            _pstrings.Add((int) ModbusConsts.CaptMessageSetts, "");
            _pstrings.Add((int) ModbusConsts.P_STRING_MQTT_CONNECT_STR, "");
        }

        /// <summary>
        /// Expands each register into as many TableEntry items as GetBufSize reports. Each item
        /// holds one covered address, the owning register and its offset within that register. For
        /// example, a register at 0x7587 with a buffer size of 4 gives entries for 0x7587 to 0x758A
        /// with offsets 0 to 3. Each entry goes into the list matching its register type.
        /// </summary>
        void InitModbusTables()
        {
            // Clearing first keeps the tables from holding duplicate entries if the method runs on
            // tables that already hold entries.
            table.Holdings.Clear();
            table.Inputs.Clear();
            table.Coils.Clear();
            table.Discretes.Clear();

            // The dictionary enumeration order is not address order, which is why the lists are
            // sorted after this loop.
            foreach (KeyValuePair<int, MBReg> keyval in regs)
            {
                List<TableEntry> tableDest = null;

                MBReg reg = keyval.Value;
                // A register type with no case here leaves tableDest null, and the register is
                // then skipped without error. No register in Init uses rtDiscrete, so that table
                // stays empty after construction.
                switch (reg.regType)
                {
                    case MBReg.RegType.rtInput:
                        tableDest = table.Inputs;
                        break;
                    case MBReg.RegType.rtHolding:
                        tableDest = table.Holdings;
                        break;
                    case MBReg.RegType.rtCoil:
                        tableDest = table.Coils;
                        break;
                    case MBReg.RegType.rtDiscrete:
                        tableDest = table.Discretes;
                        break;
                }

                if (tableDest != null)
                {
                    // The buffer size sets how many consecutive addresses the register covers in
                    // the table. This lets a lookup by any of those addresses reach the owning
                    // register and its offset.
                    int ct = reg.GetBufSize();
                    for (int i = 0; i < ct; i++)
                    {
                        tableDest.Add(new TableEntry(reg.addr + i, reg, i));
                    }
                }

            }

            // Sort tables
            table.Inputs.Sort();
            // List.Sort with no comparer relies on TableEntry's default comparison and throws
            // InvalidOperationException if TableEntry has none. Each list is sorted on its own, so
            // entries never mix across types.
            table.Holdings.Sort();
            table.Coils.Sort();
            table.Discretes.Sort();


        }


    }
}
