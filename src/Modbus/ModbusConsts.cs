namespace CytaVel.Modbus
{
    /// <summary>
    /// Function codes and device string ids. The names do not describe the values (see
    /// MainViewModel.2.cs): C_AD_ERR_INVALID_MONTH, C_AD_ERR_INVALID_DAY and C_AD_ERR_DATA_CRC
    /// are the read holding (3), read input (4) and write multiple registers (16) function codes;
    /// the others are the ids of the strings the device keeps.
    /// </summary>
    public enum ModbusConsts
    {
        C_AD_ERR_INVALID_INPUT_CMD_SIZE = 1, // APN name
        C_AD_ERR_INVALID_YEAR = 2,           // APN user
        C_AD_ERR_INVALID_MONTH = 3,          // APN password; read holding registers
        C_AD_ERR_INVALID_DAY = 4,            // modem firmware text; read input registers
        C_INVALID_CHANNEL = 12,              // consumer name
        C_INVALID_CMD_PARAM = 15,            // SIM PIN
        C_AD_ERR_DATA_CRC = 16,              // write multiple registers
        C_AD_ERR_NOT_LOGGED_IN = 17,         // installation address
        P_STRING_HTTP_HOST = 19,
        P_STRING_USSD = 26,
        P_STRING_MQTT_HOST = 64,
        P_STRING_MQTT_CLIENTID = 65,
        P_STRING_MQTT_USER = 66,
        P_STRING_MQTT_PWD = 67,
        P_STRING_GASCLOUD_HOST = 71,
        // The status strings polled with every device status read. The code does not tell which
        // of the ids 18, 23, 24, 63, 68, 69, 70 and 73 holds which text.
        P_STRING_OWN_IP_ADDR = 18,
        P_STRING_IMEI = 23,
        P_STRING_IMEI2 = 24,
        P_STRING_MODEM_STAT = 63,
        P_STRING_OPERATOR = 68,
        P_STRING_BALANCE = 69,
        P_STRING_MQTT_CONNECT_REASON = 70,
        P_STRING_MQTT_CONNECT_STR = 73,
        // The ids StringsReadCallback caches, under the names MBRegManager registers them with.
        BleRotSeqConst = 1,
        ErrorMemoryCond = 2,
        ErrorFlowCalcCond = 3,
        ErrorTemperatureCond = 4,
        ErrorBoxOpenedCond = 12,
        WarningTimeDiffCond1 = 15,
        WarningTimeDiffCond2 = 17,
        WarningTimeDiffCond3 = 18,
        WarningDepassCond = 19,
        WarningTempDepassCond = 21,
        WarningTempBelowCond = 22,
        WarningTimeRTCErrCond = 23,
        WarningTimePoverkaCond = 24,
        WarningTempPoverkaCond = 26,
        WarningGasDetCond = 62,
        ErrorClosedValveGasFlowCond = 63,
        ErrorInvalidADCCond = 64,
        ErrorSensCalibCond = 65,
        ErrorPowerBoosterCond1 = 66,
        WarningChangePwd1 = 67,
        WarningChangePwd2 = 68,
        WarningChangePwdEnable = 69,
        WarningBoxOpenedCond = 70,
        ErrorInvalidPressCond = 71,
        CaptMessageSetts = 72,
        CaptMessageSetts3 = 73,
    }

    /// <summary>
    /// Standard Modbus function codes.
    /// </summary>
    public enum ModbusFunction
    {
        mbReadCoilsStatus = 1,
        mbReadInputDiscreteStatus = 2,
        mbReadHoldRegs = 3,
        mbReadInputRegs = 4,
        mbForceCoil = 5,
        mbPresetHoldReg = 6,
        mbPresetHoldRegs = 16,
    }

    /// <summary>
    /// Status byte the device puts first in the answer to a string write.
    /// </summary>
    public enum MBError
    {
        OK = 0,
    }

    public static class ModbusHelper
    {
        // BLE write chunk size until the connection gives its own.
        public const int DEFAULT_ASCII_PACKET_SIZE = 20;
    }

    public static class PriorityConsts
    {
        public const int LOW_PRIORITY = 0;
        public const int DEFAULT_PRIORITY_CB = 5;
        public const int HOLDING_PRIORITY = 10;
    }
}
