/*
 * Scans Bluetooth LE advertisements and lets the user pick one device from a live list. The
 * watcher starts when the window loads and stops when it closes. Each advertisement is resolved to
 * a BluetoothLEDevice, filtered by name, and stored in devs under a display key that is also added
 * to the bound list. Choosing an entry records its key and closes the window, after which the
 * caller reads SelectedDevice, SelectedDeviceName and SelectedBleSendPartSize. Cancel leaves the
 * selection null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace CytaVel
{
    /// <summary>
    /// Interaction logic for BleSelector.xaml
    /// </summary>
    public partial class BleSelector : Window
    {
        BluetoothLEAdvertisementWatcher         watcher;

        /// <summary>
        /// Keyed by name, a CRLF and the MAC text, so devices sharing a name stay separate entries.
        /// It holds only devices that passed the name filter, left undisposed for the caller.
        /// </summary>
        Dictionary<string, BluetoothLEDevice>   devs;
        public Dictionary<string, BluetoothLEDevice> Devs
        {
            get { return devs; }
        }

        /// <summary>
        /// Guards devs, which Watcher_Received updates from the watcher's callbacks.
        /// </summary>
        object                                  devsLock;

        ObservableCollection<string>            items;
        string                                  selectedItemName;
        public BluetoothLEDevice SelectedDevice
        {
            // A key is added to items only after it is in devs, and nothing is removed, so a
            // selected name is always found. The result is null when nothing was chosen or Cancel
            // was pressed.
            get { return selectedItemName == null ? null : Devs[selectedItemName]; }
        }

        public string SelectedDeviceName
        {
            get { return selectedItemName; }
        }

        public int SelectedBleSendPartSize;

        public BleSelector( int bleSendBufSize )
        {
            devs        = new Dictionary<string, BluetoothLEDevice>();
            devsLock= new object();

            InitializeComponent();

            watcher       = new BluetoothLEAdvertisementWatcher();

            // Active scanning also requests scan responses from devices, not only their
            // advertisements.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;

            items         = new ObservableCollection<string>();
            bleList.ItemsSource = items;

            watcher.Received    += Watcher_Received;

            // Setting the slider raises slBlePartSize_ValueChanged only if the value changes, so
            // SelectedBleSendPartSize is also assigned directly below.
            slBlePartSize.Value = bleSendBufSize;
            lbBlePartSize.Content = bleSendBufSize.ToString();
            SelectedBleSendPartSize = bleSendBufSize;
        }

        private void ButtonCancel_Click( object sender, RoutedEventArgs e )
        {
            selectedItemName = null;
            Logger.LogMessage( "BleSelector Cancelled" );
            Close();
        }

        private async void Watcher_Received
        (
            BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementReceivedEventArgs args
        )
        {
            try
            {
                // If the address does not resolve to a device, the result is null and is skipped
                // without logging.
                var dev     = await BluetoothLEDevice.FromBluetoothAddressAsync( args.BluetoothAddress );

                lock( devsLock )
                {
                    if ( dev != null )
                    {
                        try
                        {
                            Logger.LogMessage( "Watcher_Received: dev found: " + dev.Name + " " + dev.BluetoothAddress.ToString() );
                            // The 64-bit address is reversed to most-significant-first and
                            // dash-joined, then the two unused leading "00:" groups are removed; a
                            // 48-bit address thus ends as six groups such as AA:BB:CC:DD:EE:FF.
                            var macAddress = BitConverter.ToString( BitConverter.GetBytes( dev.BluetoothAddress ).Reverse().ToArray() ).Replace( '-', ':' );

                            // 17 characters is six two-digit groups plus five colons, so stripping
                            // stops at a 48-bit address even when its top byte is 00.
                            while ( macAddress.StartsWith( "00:" ) && macAddress.Length > 17 )
                                macAddress = macAddress.Remove( 0, 3 );

                            var listName = dev.Name + "\r\n" + macAddress;

                            // Only names containing JDY or NEO are listed, and a key already in
                            // devs is not added twice.
                            if ( dev.Name.Contains( "JDY" ) ||
                                 dev.Name.Contains( "NEO" ) )
                            {
                                if ( devs.ContainsKey( listName ) == false )
                                {
                                    devs.Add( listName, dev );
                                    // The list is bound to items, so the add runs on the UI
                                    // thread; Invoke waits for it while devsLock is still held.
                                    this.Dispatcher.Invoke
                                    (
                                        () =>
                                        {
                                            items.Add( listName );
                                        }
                                    );
                                }
                            }
                            // A repeated or unlisted device is not kept, so its object is released.
                            if ( devs.ContainsValue( dev ) == false )
                                dev.Dispose();
                        }
                        catch( Exception ex )
                        {
                            Logger.LogMessage( "Watcher_Received: unexpected error: " + ex.Message );
                            Logger.LogMessage( ex.StackTrace );
                        }
                    }
                }
            }
            catch( Exception ex )
            {
              Logger.LogMessage( "Watcher_Received error: " + ex.Message );
            }
        }

        private void BleSelector_Closed(object sender, EventArgs e)
        {
            try
            {
                watcher.Stop();
                Logger.LogMessage( "BleSelector_Closed" );
            }
            catch ( Exception ex)
            {
                Console.WriteLine( "BleSelector_Closed: " + ex.Message );
                Logger.LogMessage( "BleSelector_Closed: " + ex.Message );
            }
        }

        private void bleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Logger.LogMessage( "bleList_SelectionChanged enter" );
                // Takes the first string among the added items. If none was added, the previous
                // name is kept.
                foreach (var item in e.AddedItems)
                {
                    if ( item is string selItemName )
                    {
                        selectedItemName = selItemName;
                        Logger.LogMessage( "bleList_SelectionChanged selected: " + selectedItemName );
                        break;
                    }
                }

                // Any recorded selection closes the window at once.
                if ( selectedItemName != null )
                    this.Close();
                else
                    Logger.LogMessage( "bleList_SelectionChanged skip null" );
            }
            catch( Exception ex )
            {
                Logger.LogMessage( "bleList_SelectionChanged: unexpected error: " + ex.Message );
                Logger.LogMessage( ex.StackTrace );
            }
        }

        private void BleSelector_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If starting the watcher throws, the error is shown and the window closes with no
                // selection.
                watcher.Start();
            }
            catch ( Exception ex )
            {
                Logger.LogMessage( "BleSelector_Loaded error: " + ex );
                MessageBox.Show(this, "Проверьте наличие и включен ли BLE модуль на ПК.\r\n" + ex.Message, "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);

                Close();
            }
        }

        private void slBlePartSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            int newVal  = (int)e.NewValue;
            // ValueChanged can fire during InitializeComponent before the label exists, and such
            // early values are not stored. The cast truncates, so 20.7 becomes 20.
            if ( lbBlePartSize != null )
            {
                lbBlePartSize.Content   = newVal.ToString();
                SelectedBleSendPartSize = newVal;
            }
        }
    }
}
