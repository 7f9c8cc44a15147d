using System.Collections.Generic;

namespace CytaVel.Modbus
{
    /// <summary>
    /// опрашиваемый регистр, в этом классе будут храниться регистры и их значения
    /// для опрашиваемых устройств
    /// </summary>
    public class MBTable
    {
        /// <summary>
        /// таблица holdings 
        /// </summary>
        public List<TableEntry> Holdings = new List<TableEntry>();
        //table of input regs
        public List<TableEntry> Inputs = new List<TableEntry>();
        //discrete_output_register table
        public List<TableEntry> Coils = new List<TableEntry>();

        //discrete_input regs table
        public List<TableEntry> Discretes = new List<TableEntry>();
    }
}
