/*
 * Adds a constructor that ties the loader to a MainWindow, so every change it makes to the grid
 * collections runs on that window's dispatcher.
 */
using System.Collections.ObjectModel;
using CytaVel.Modbus;

namespace CytaVel
{
    // The window-bound part: the grids' collections are changed on the window's dispatcher.
    public partial class ArchLoader
    {
        public ArchLoader(ModbusController mbController, MBRegManager mbRegManager,
            ObservableCollection<ArchGridViewModel> hours, ObservableCollection<ArchGridViewModel> days,
            ObservableCollection<ArchGridViewModel> months, ObservableCollection<EventGridViewModel> events,
            ObservableCollection<ChangeGridViewModel> changes, MainWindow owner)
            : this(mbController, mbRegManager, hours, days, months, events, changes)
        {
            // Dispatcher.Invoke blocks until the action ends, so values set inside it, as in
            // GetResults, are ready when it returns.
            invoke = action => owner.Dispatcher.Invoke(action);
        }
    }
}
