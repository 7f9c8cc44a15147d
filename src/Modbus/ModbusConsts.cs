namespace CytaVel.Modbus
{
    /// <summary>
    /// Ids of the strings the device keeps, read and written with the string commands (see
    /// ModbusUtils) and cached in MBRegManager.PStrings.
    /// </summary>
    public enum ModbusConsts
    {
        P_STRING_APN_NAME = 1,
        P_STRING_APN_USER = 2,
        P_STRING_APN_PWD = 3,
        P_STRING_MODEM_FW = 4,
        P_STRING_CONSUMER = 12,
        P_STRING_PIN_CODE = 15,
        P_STRING_LOCATION = 17,
        P_STRING_HTTP_HOST = 19,
        P_STRING_USSD = 26,
        P_STRING_MQTT_HOST = 64,
        P_STRING_MQTT_CLIENTID = 65,
        P_STRING_MQTT_USER = 66,
        P_STRING_MQTT_PWD = 67,
        P_STRING_GASCLOUD_HOST = 71,
        P_STRING_SRV_LOG = 25,               // server send log, parsed by ParseGprsSrvLog
        P_STRING_MODEM_LOG = 62,             // modem log, appended to the GPRS state box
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
        // Further ids MBRegManager keeps a cache entry for; the code does not tell what they hold.
        WarningTempDepassCond = 21,
        WarningTempBelowCond = 22,
        CaptMessageSetts = 72,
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
