/*
 * Static texts and lookups that turn device codes into Russian display strings: the archive event
 * mask becomes numbered error lines with durations, numeric settings become labels from fixed
 * lists, and seconds and doubles become formatted text. None of the lookups throws on an
 * out-of-range code; most fall back to the list's first entry or print the code as a number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CytaVel
{
    // The view model's display texts and lookups, which need no window: the reports and the
    // journal rows use them too.
    public partial class MainViewModel : ViewModelBase
    {
        public static string GetArchErrorsString(ArchLoader.storedata_t sd)
        {
            uint errors = sd.events;
            string errStr = "";
            for (int i = 0; i < devicesErrors.Length; i++)
            {
                if ((errors & (1 << i)) != 0)
                {
                    errStr += (i + 1).ToString() + " - " + devicesErrors[i][0];
                    // The duration is added only when the ErrorCodes value equals this single bit,
                    // so these three codes must be single-bit masks. Each one takes its own
                    // overtime counter from the record.
                    if (1 << i == (int)ErrorCodes.EC_MIN_FLOW_EXCEEDED)
                    {
                        errStr += " (Длительность: " + SecondsToFriendlyStr(sd.flowOvertime) + ")";
                    }
                    else if (1 << i == (int)ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED)
                    {
                        errStr += " (Длительность: " + SecondsToFriendlyStr(sd.tempOvertime) + ")";
                    }
                    else if (1 << i == (int)ErrorCodes.EC_MAGNETIC_ON)
                    {
                        errStr += " (Длительность: " + SecondsToFriendlyStr(sd.magnetOvertime) + ")";
                    }
                    errStr += "\r\n";
                }
            }

            // Drops the CRLF after the last line; the guard keeps Remove from failing on an empty
            // string.
            if (errStr.Length > 0)
            {
                errStr = errStr.Remove(errStr.Length - 2);
            }

            return errStr;
        }
        /// <summary>
        /// Indexes 1 up to the list's length return that entry; 0 and any out-of-range value return
        /// the first entry, "0". For example, 3 gives "4" and 12 gives "0".
        /// </summary>
        public static string GetCtrType(int v)
        {
            if (v >= 1 && v < _cbCpxTypeStates.Count())
            {
                return _cbCpxTypeStates.ElementAt(v);
            }
            return _cbCpxTypeStates.First();
        }
        /// <summary>
        /// Same rule as GetCtrType over the four authentication names: 1 to 3 give their name, and
        /// anything else gives the first one.
        /// </summary>
        public static string GetMqttAuthType(int v)
        {
            if (v >= 1 && v < _cbMqttAuthTypeStates.Count())
            {
                return _cbMqttAuthTypeStates.ElementAt(v);
            }
            return _cbMqttAuthTypeStates.First();
        }
        /// <summary>
        /// Accepts 0 to 3; any other value falls back to the first entry.
        /// </summary>
        public static string GetValveType(int v)
        {
            if (v >= 0 && v < _cbValveType.Count())
            {
                return _cbValveType.ElementAt(v);
            }
            return _cbValveType.First();
        }
        /// <summary>
        /// Only 0 gives the direct polarity text; every other value, negatives included, gives the
        /// reverse one.
        /// </summary>
        public static string GetValvePolType(int v)
        {
            if (0 == v) return "Прямая";
            return "Обратная";
        }
        /// <summary>
        /// The bound is checked on the long option list, but the text comes from the short list at
        /// the same index, so both lists must keep the same length and order. An out-of-range index
        /// is shown as its number.
        /// </summary>
        public static string GetCBMagnetOption(int idx)
        {
            if (idx >= 0 && idx < CBMagnetOption.Length)
            {
                return CBMagnetOptionShort[idx];
            }
            return idx.ToString();
        }
        public static string GetCBTOption(int idx)
        {
            if (idx >= 0 && idx < CBTOption.Length)
            {
                return CBTOptionShort[idx];
            }
            return idx.ToString();
        }
        public static string GetCBFlowMinOption(int idx)
        {
            if (idx >= 0 && idx < CBFlowMinOption.Length)
            {
                return CBFlowMinOptionShort[idx];
            }
            return idx.ToString();
        }
        /// <summary>
        /// Each of these properties builds a new array on every read, so callers cannot change the
        /// shared texts, and every lookup through them allocates.
        /// </summary>
        static public string[] CBYesNo { get => new string[] { "Нет", "Да" }; }
        static public string[] CBOnOffStatesS { get => new string[] { "Отключено", "Включено" }; }
        static public string[] CBOnOffStatesF { get => new string[] { "Отключена", "Включена" }; }
        static public string[] CBTOption { get => new string[] { "Только запись в журнал", "Использовать договорное значение расхода в С.У.", "Использовать условно-постоянное значение температуры" }; }
        static public string[] CBMagnetOption { get => new string[] { "Только запись в журнал", "Использовать договорное значение расхода в С.У." }; }
        static public string[] CBFlowMinOption { get => new string[] { "Нет действий", "Использовать минимальное значение расхода в С.У." }; }
        static public string[] CBTOptionShort { get => new string[] { "Только запись в журнал", "Исп. договорное значение расхода в С.У.", "Исп. условно-постоянное значение темп." }; }
        static public string[] CBMagnetOptionShort { get => new string[] { "Только запись в журнал", "Исп. договорное значение расхода в С.У." }; }
        static public string[] CBFlowMinOptionShort { get => new string[] { "Нет действий", "Исп. минимальное значение расхода в С.У." }; }
        static public string[] CBGprsNetModes { get => new string[] { "Авто", "Только 2G", "LTE/2G", "Только LTE" }; }
        /// <summary>
        /// Indexed by bit number of the event mask: entry i describes bit i. The first text of each
        /// pair is the present form that GetArchErrorsString prints; the second is the past form.
        /// </summary>
        public readonly static string[][] devicesErrors = new string[][]
        {
            new string[] { "Превышен максимальный расход", "Был превышен максимальный расход" },
            new string[] { "Температура вышла за пределы контроля", "Температура выходила за пределы контроля" },
            new string[] { "Обнаружено воздействие магнита", "Было обнаружено воздействие магнита" },
            new string[] { "Ошибка калибровки канала температуры", "Была ошибка калибровки канала температуры" },
            new string[] { "Открыт основной отсек", "Был открыт основной отсек" },
            new string[] { "Отсутствует измерительный модуль", "Отсутствовал измерительный модуль" },
            new string[] { "Открыт батарейный отсек", "Был открыт батарейный отсек" },
            new string[] { "Расход ниже минимального", "Расход был ниже минимального" },
            new string[] { "Ошибка памяти EEPROM/FLASH", "Была ошибка памяти EEPROM/FLASH" },

            new string[] { "Перезагрузка прибора", "Перезагрузка прибора" },
            new string[] { "Настройки изменены", "Настройки изменены" },
            new string[] { "Изменен пароль", "Изменен пароль" },
            new string[] { "Дата и время изменены", "Дата и время изменены" },
            new string[] { "Низкий заряд батареи", "Низкий заряд батареи" },
            new string[] { "Перезагрузка прибора через сторожевой таймер", "Перезагрузка прибора через сторожевой таймер" },
            new string[] { "Системные настройки изменены", "Системные настройки изменены" },
            new string[] { "Уровень доступа изменен на Не авторизован", "Уровень доступа изменен на Не авторизован" },
            new string[] { "Уровень доступа изменен на Пользователь", "Уровень доступа изменен на Пользователь" },
            new string[] { "Уровень доступа изменен на Поставщик", "Уровень доступа изменен на Поставщик" },
            new string[] { "Уровень доступа изменен на Сервисный центр", "Уровень доступа изменен на Сервисный центр" },
            new string[] { "Уровень доступа изменен на Производитель", "Уровень доступа изменен на Производитель" },
            new string[] { "Регистрационный код лицензии изменен", "Регистрационный код лицензии изменен" },
            new string[] { "Старт обновления прошивки", "Старт обновления прошивки" },
            new string[] { "Завершение обновления прошивки", "Завершение обновления прошивки" },

            new string[] { "Команда на открытие клапана", "Команда на открытие клапана" },
            new string[] { "Команда на закрытие клапана", "Команда на закрытие клапана" },
            new string[] { "Срабатывание газоанализатора. ГАЗ!", "Было срабатывание газоанализатора. ГАЗ!" },
            new string[] { "Изменены калиюровочные коэффициенты расхода", "Изменены калиюровочные коэффициенты расхода" },
            new string[] { "Обнаружена утечка", "Была обнаружена утечка" },
            new string[] { "Обнаружена ошибка измерения атмосферного давления", "Была обнаружена ошибка измерения атмосферного давления" }
        };

        /// <summary>
        /// Position 0 doubles as GetCtrType's fallback for unknown values.
        /// </summary>
        static public IEnumerable<string> _cbCpxTypeStates = new[]
        {
            "0","1.6","2.5","4","5","6","10","16","25","40","65","100"
        };
        static public IEnumerable<string> _cbMqttAuthTypeStates = new[]
        {
            "Отсутствует","Сервер","Север и клиент","Клиент"
        };
        static public IEnumerable<string> _cbValveType = new[]
        {
            "Не установлен", "Одинарный", "Двойной", "Шаровой"
        };

        /// <summary>
        /// A ushort is never negative, so only the upper bound matters: 0 to 3 map to a mode name,
        /// and 4 or more print as the number.
        /// </summary>
        static internal string GetGprsNetMode(ushort idx)
        {
            if (idx >= 0 && idx < CBGprsNetModes.Length)
                return CBGprsNetModes[idx];
            return idx.ToString();
        }
        /// <summary>
        /// Splits the seconds into hours, minutes and seconds, padding hours below 100 to two
        /// digits. For example, 3725 gives 01:02:05 and 360000 gives 100:00:00.
        /// </summary>
        public static string SecondsToFriendlyStr(uint seconds)
        {
            uint hours = seconds / 3600;
            uint minutes = (seconds % 3600) / 60;
            uint secs = (seconds % 3600) % 60;
            if (hours < 100)
            {
                return string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, secs);
            }
            else
            {
                return string.Format("{0}:{1:D2}:{2:D2}", hours, minutes, secs);
            }
        }
        /// <summary>
        /// NaN and both infinities print as NAN. Every other value gets four decimals with the
        /// current culture's separator, so 2.5 prints as 2.5000 or 2,5000.
        /// </summary>
        public static string PrintSmartV(double v)
        {
            if (Double.IsNaN(v) || Double.IsInfinity(v))
            {
                return "NAN";
            }

            return v.ToString("F4");
        }
    }
}
