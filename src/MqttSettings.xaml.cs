/*
 * Window for a device's MQTT settings. On opening, it fills the client id, login, password, TLS
 * flag, authentication type and the sizes of three stored files from the view model's
 * MbRegManager. Refresh and Upload hand the work to the view model and get a callback, which goes
 * through the dispatcher to restore the button and hide the bar. The three file uploads (server
 * certificate, client certificate, client key) share one set of handlers. These are picked by an
 * index 0 to 2 that selects the same slot in certLdrs, certSize, lblTxt, bars, btns and lbls. A
 * second click on an upload button while its file is loading cancels the load instead of starting
 * a new one.
 */
using ClosedXML.Excel;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CytaVel.Modbus;
using System;
using System.CodeDom;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using static CytaVel.Modbus.ModbusConsts;

namespace CytaVel
{
    /// <summary>
    /// Логика взаимодействия для MqttSettings.xaml
    /// </summary>
    public partial class MqttSettings : Window
    {
        /// <summary>
        /// Load state of one of the three files; index is its slot in the window's arrays. This
        /// window reads isCrtLoading to tell a cancel click from a start click, and clears it
        /// together with crpos when cancelling.
        /// </summary>
        public class CrtLoader
        {
            public bool isCrtLoading;
            public int crpos;
            public int index;
            public CrtLoader(int idx)
            {
                index = idx;
            }
        }

        MainViewModel mainViewModel;
        CrtLoader[] certLdrs = new CrtLoader[]{new CrtLoader(0), 
                                               new CrtLoader(1), 
                                               new CrtLoader(2)};
        internal short[] certSize = new short[3];
        public string[] lblTxt = new string[] { "Сертификат сервера (", 
                                                "Сертификат клиента (", 
                                                "Приватный ключ клиента (" };
        ProgressBar[] bars;
        Button[] btns;
        Label[] lbls;

        /// <summary>
        /// Registers itself as the view model's MQTT window before building its controls. The
        /// upload buttons need access level 4 or more, while Refresh needs only a connection.
        /// </summary>
        public MqttSettings(MainViewModel mvm)
        {
            mainViewModel = mvm;
            mainViewModel._winMqtt = this;
            InitializeComponent();
            tbMqttClientId.Text = mainViewModel.MbRegManager.GetPString(P_STRING_MQTT_CLIENTID);
            tbMqttLogin.Text = mainViewModel.MbRegManager.GetPString(P_STRING_MQTT_USER);
            tbMqttPwd.Text = mainViewModel.MbRegManager.GetPString(P_STRING_MQTT_PWD);
            chBMqttUseTls.IsChecked = (mainViewModel.MbRegManager.GetReg("mb_mqtt_usetls").AsInt() != 0);
            cbMqttAuthType.SelectedIndex = mainViewModel.MbRegManager.GetReg("mb_mqtt_authtype").AsInt();
            certSize[0] = (short)mainViewModel.MbRegManager.GetReg("mb_mqtt_cert_size0").AsInt();
            certSize[1] = (short)mainViewModel.MbRegManager.GetReg("mb_mqtt_cert_size1").AsInt();
            certSize[2] = (short)mainViewModel.MbRegManager.GetReg("mb_mqtt_cert_size2").AsInt();
            lblServerCert.Content = lblTxt[0] + certSize[0].ToString() + " байт)";
            lblClientCert.Content = lblTxt[1] + certSize[1].ToString() + " байт)";
            lblClientKey.Content = lblTxt[2] + certSize[2].ToString() + " байт)";
            ProgressBarMqttSettingsRefresh.Visibility = Visibility.Hidden;
            ProgressBarMqttSettingsUpload.Visibility = Visibility.Hidden;
            ProgressBarServerCert.Visibility = Visibility.Hidden;
            ProgressBarClientCert.Visibility = Visibility.Hidden;
            ProgressBarClientKey.Visibility = Visibility.Hidden;
            // The slot arrays can only be filled after InitializeComponent has created the
            // controls. Their order must match the indexes 0 to 2 used by certLdrs and lblTxt.
            bars = new ProgressBar[] { ProgressBarServerCert, ProgressBarClientCert, ProgressBarClientKey };
            btns = new Button[] { BtnMqttUploadServerCert, BtnMqttUploadClientCert, BtnMqttUploadClientKey };
            lbls = new Label[] { lblServerCert, lblClientCert, lblClientKey };
            BtnMqttSettingsRefresh.IsEnabled = mainViewModel.IsConnected;
            BtnMqttSettingsUpload.IsEnabled = mainViewModel.AuthLvl >= 4;
            BtnMqttUploadServerCert.IsEnabled = mainViewModel.AuthLvl >= 4;
            BtnMqttUploadClientCert.IsEnabled = mainViewModel.AuthLvl >= 4;
            BtnMqttUploadClientKey.IsEnabled = mainViewModel.AuthLvl >= 4;
        }

        private void BtnMqttSettingsRefresh_Click(object sender, RoutedEventArgs e)
        {
            // When disconnected, the click does nothing except keep the bar hidden.
            if (mainViewModel.IsConnected == false)
            {
                ProgressBarMqttSettingsRefresh.Visibility = Visibility.Hidden;
                return;
            }
            BtnMqttSettingsRefresh.IsEnabled = false;
            ProgressBarMqttSettingsRefresh.Visibility = Visibility.Visible;
            // The callback goes through Dispatcher.Invoke so the controls are touched on the
            // window's thread. Until it runs, the button stays disabled, so no second refresh can
            // start.
            mainViewModel.DownloadMqttSettings(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnMqttSettingsRefresh.IsEnabled = true;
                    ProgressBarMqttSettingsRefresh.Visibility = Visibility.Hidden;
                });
            });
        }

        private void BtnMqttSettingsUpload_Click(object sender, RoutedEventArgs e)
        {
            if (mainViewModel.IsConnected == false || mainViewModel.AuthLvl < 4)
            {
                return;
            }
            BtnMqttSettingsUpload.IsEnabled = false;
            ProgressBarMqttSettingsUpload.Visibility = Visibility.Visible;
            // The result passed to the callback is not checked: the button and bar are reset
            // whatever the outcome.
            mainViewModel.UploadMqttSettings((res) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnMqttSettingsUpload.IsEnabled = true;
                    ProgressBarMqttSettingsUpload.Visibility = Visibility.Hidden;
                });
            });
        }
        /// <summary>
        /// Slots 0 and 1 are certificates and pick *.crt, while slot 2 is the key and picks *.key;
        /// each filter also offers all files.
        /// </summary>
        private string GetDlgFilterText(int num)
        {
            switch (num)
            {
                case 0:
                case 1:
                    return "Файл сертификата (*.crt)|*.crt|Все файлы (*.*)|*.*";
                case 2:
                    return "Файл приватного ключа (*.key)|*.key|Все файлы (*.*)|*.*";
                default:
                    return "Все файлы (*.*)|*.*";
            }
        }
        private string GetDlgCaption(int num)
        {
            switch (num)
            {
                case 0:
                    return "Открыть файл сертификата сервера";
                case 1:
                    return "Открыть файл сертификата клиента";
                case 2:
                    return "Открыть файл приватного ключа клиента";
                default:
                    return "Открыть файл";
            }
        }

        private Microsoft.Win32.OpenFileDialog CreateCertOpenDialog(int num)
        {
            return new Microsoft.Win32.OpenFileDialog
            {
                Filter = GetDlgFilterText(num),
                Title = GetDlgCaption(num)
            };
        }

        /// <summary>
        /// Passed to LoadCrt as the start callback. The button caption switches to cancel, which
        /// makes the next click on it a cancel through onAgainClick.
        /// </summary>
        private void OnStartCertLoad(int num)
        {
            this.Dispatcher.Invoke(() =>
            {
                bars[num].Value = 0;
                bars[num].Maximum = 100;
                bars[num].Visibility = Visibility.Visible;
                btns[num].Content = "Отмена";
            });
        }

        /// <summary>
        /// Progress as a percentage of maxCnt: pos 512 of 2048 sets the bar to 25. Invoke waits
        /// until the window's thread has applied it.
        /// </summary>
        private void OnUpdateCertLoad(int pos, int maxCnt, int index)
        {
            this.Dispatcher.Invoke(() =>
            {
                bars[index].Value = ((float)pos / maxCnt) * 100d;
            });
        }

        /// <summary>
        /// Keeps the new size in certSize so the label shows it, then returns the slot to its idle
        /// look with the load caption restored.
        /// </summary>
        private void OnFinishCertLoad(int num, int size)
        {
            this.Dispatcher.Invoke(() =>
            {
                certSize[num] = (short)size;

                lbls[num].Content = lblTxt[num] + certSize[num].ToString() + " байт)";
                MsgBox.Show(this, "Загрузка завершена!", "Сообщение", MessageBoxButton.OK, MessageBoxImage.Information);
                bars[num].Value = 0;
                bars[num].Maximum = 100;
                bars[num].Visibility = Visibility.Hidden;
                btns[num].Content = "Загрузить...";
            });
        }

        /// <summary>
        /// Returns true when a load of this slot was running and has been cancelled, so the caller
        /// stops there. It runs on the window's thread straight from the click, so it touches the
        /// controls without the dispatcher.
        /// </summary>
        private bool onAgainClick(CrtLoader crt)
        {
            if (crt.isCrtLoading == true)
            {
                crt.crpos = 0;
                crt.isCrtLoading = false;
                bars[crt.index].Value = 0;
                bars[crt.index].Visibility = Visibility.Hidden;
                MsgBox.Show(this, "Загрузка прервана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                btns[crt.index].Content = "Загрузить...";
                return true;
            }
            return false;
        }

        private void BtnMqttUploadServerCert_Click(object sender, RoutedEventArgs e)
        {
            // The cancel check comes first, so a running load can be stopped even after the
            // connection or access level has dropped.
            if (onAgainClick(certLdrs[0]) == true) return;
            if (mainViewModel.IsConnected == false || mainViewModel.AuthLvl < 4)
            {
                return;
            }
            var fileDialog = CreateCertOpenDialog(0);
            // Показываем диалоговое окно
            var result = fileDialog.ShowDialog(this);
            // ShowDialog gives null or false when no file was chosen.
            if (result == null || result.Value == false)
            {
                return;
            }
            // Passing this as owner lets LoadCrt show errors over this window.
            mainViewModel.LoadCrt(fileDialog.FileName, 
                certLdrs[0], 
                new Action<int>(OnStartCertLoad), 
                new Action<int, int, int>(OnUpdateCertLoad), 
                new Action<int, int>(OnFinishCertLoad), 
                this);
        }

        /// <summary>
        /// Same flow as the server certificate, for slot 1.
        /// </summary>
        private void BtnMqttUploadClientCert_Click(object sender, RoutedEventArgs e)
        {
            if (onAgainClick(certLdrs[1]) == true) return;
            if (mainViewModel.IsConnected == false || mainViewModel.AuthLvl < 4)
            {
                return;
            }
            var fileDialog = CreateCertOpenDialog(1);
            var result = fileDialog.ShowDialog(this);
            if (result == null || result.Value == false)
            {
                return;
            }
            mainViewModel.LoadCrt(fileDialog.FileName,
                 certLdrs[1],
                 new Action<int>(OnStartCertLoad),
                 new Action<int, int, int>(OnUpdateCertLoad),
                 new Action<int, int>(OnFinishCertLoad),
                 this);
        }

        /// <summary>
        /// Same flow for slot 2, the client key.
        /// </summary>
        private void BtnMqttUploadClientKey_Click(object sender, RoutedEventArgs e)
        {
            if (onAgainClick(certLdrs[2]) == true) return;
            if (mainViewModel.IsConnected == false || mainViewModel.AuthLvl < 4)
            {
                return;
            }
            var fileDialog = CreateCertOpenDialog(2);
            // Показываем диалоговое окно
            var result = fileDialog.ShowDialog(this);
            if (result == null || result.Value == false)
            {
                return;
            }
            mainViewModel.LoadCrt(fileDialog.FileName,
                certLdrs[2],
                new Action<int>(OnStartCertLoad),
                new Action<int, int, int>(OnUpdateCertLoad),
                new Action<int, int>(OnFinishCertLoad),
                this);
        }
    }
}
