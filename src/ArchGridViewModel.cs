using System;

namespace CytaVel
{
    /// <summary>
    /// One read-only row of the hour, day and month archive grids. The texts are taken from the
    /// record when asked for; Original is the record itself.
    /// </summary>
    public class ArchGridViewModel : ViewModelBase
    {
        private readonly ArchLoader.storedata_t _original;
        private readonly DateTime _date;

        public ArchGridViewModel(DateTime date, ArchLoader.storedata_t record)
        {
            _date = date;
            _original = record;
        }

        public ArchLoader.storedata_t Original => _original;

        /// <summary>
        /// An archive slot the device has not written yet has no date.
        /// </summary>
        public bool IsInited => _original.key != 0;

        public string Date => _date.ToString("dd.MM.yyyy HH:mm");
        public uint Events => _original.events;
        public string Vst => MainViewModel.PrintSmartV(_original.vst);
        public string Vstall => MainViewModel.PrintSmartV(_original.vstall);
        public string Vwk => MainViewModel.PrintSmartV(_original.v);
        public string Temp => _original.t.ToString("F2");
        public string Pres => _original.p.ToString("F3");
        public string K => _original.ksgf.ToString("F4");
    }
}
