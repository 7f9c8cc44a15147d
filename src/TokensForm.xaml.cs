/*
 * Displays an application id and a software token, and replaces the token either from the network
 * or from the saved file. SetID supplies the id that the network request sends; without it the
 * request uses an empty string. SetLocalTokenInfo is the one place that updates the stored token
 * and both text boxes, and GetLocalTokenInfo returns whatever token is current.
 */
using System;
using System.Windows;

namespace CytaVel
{
    /// <summary>
    /// Shows the application id and the software token, and fetches the token from the token
    /// server or loads the one saved before.
    /// </summary>
    public partial class TokensForm : Window
    {
        string appId = "";
        TokenStorage.TokenInfo token = new TokenStorage.TokenInfo();

        public TokensForm()
        {
            InitializeComponent();
        }

        public void SetID(string appId)
        {
            this.appId = appId;
            tbAppId.Text = appId;
        }

        public void SetLocalTokenInfo(TokenStorage.TokenInfo tokenInfo)
        {
            // A null token is replaced with a new TokenInfo so the text below can read its fields;
            // an empty token string is shown as no token.
            token = tokenInfo ?? new TokenStorage.TokenInfo();
            tbToken.Text = token.token;
            tbTokenInfo.Text = token.token.Length == 0 ? "Токен отсутствует"
                : "Тип: " + token.tokenType + Environment.NewLine +
                  "Создан: " + DateToStr(token.createDate) + Environment.NewLine +
                  "Действителен до: " + DateToStr(token.validDate);
        }

        public TokenStorage.TokenInfo GetLocalTokenInfo()
        {
            return token;
        }

        // The dates are Unix time in seconds.
        static string DateToStr(long seconds)
        {
            // Zero or a negative value shows as a dash rather than as the Unix epoch.
            return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") : "-";
        }

        private async void BtnLoadFromNet_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request is awaited, so repeated clicks cannot
            // start a second request.
            BtnLoadFromNet.IsEnabled = false;
            tbStatus.Text = "Запрос к серверу...";
            Tuple<bool, TokenStorage.TokenInfo> res = await TokenStorage.LoadTokenFromNet(appId);
            BtnLoadFromNet.IsEnabled = true;
            // On failure the shown token and the saved file stay as they were.
            if (!res.Item1)
            {
                tbStatus.Text = "Сервер недоступен";
                return;
            }
            SetLocalTokenInfo(res.Item2);
            // Only a token that the server returned is written to the file.
            TokenStorage.SaveTokenToFile(res.Item2);
            tbStatus.Text = "Токен получен с сервера и сохранён";
        }

        private void BtnLoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            SetLocalTokenInfo(TokenStorage.LoadTokenFromFile());
            // The message depends on whether the file exists, checked after the load.
            tbStatus.Text = TokenStorage.IsTokenFileExists() ? "Загружен сохранённый токен" : "Сохранённого токена нет";
        }
    }
}
