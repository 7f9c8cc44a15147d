/*
 * Keeps an access token and a per-machine identifier as ASCII files under the common application
 * data folder, and fetches a token over HTTPS. The identifier file holds four random unsigned
 * integers, each followed by a newline, then the string form of a hash of that text; on load, a
 * missing file is written first, and a malformed or mismatched one is replaced in memory by fresh
 * random values. GetAppId combines the operating system serial number from WMI with the stored
 * integers. LoadTokenFromNet takes an app id string as its query parameter and returns a success
 * flag paired with a token.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Management;
using CytaVel.Modbus;
using CytaVel.Utils;
namespace CytaVel
{

    public static class TokenStorage
    {

        public static readonly string BaseUrl = "token-service.example";
        /// <summary>
        /// CommonApplicationData is shared by all users of the machine, so the token and identifier
        /// are per machine rather than per user.
        /// </summary>
        private static readonly string appDataPath = 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Neo");
        
        private static readonly string tokenFilePath = Path.Combine(appDataPath, "token.dat");
        private static readonly string appIdFilePath = Path.Combine(appDataPath, "appId.dat");

        public static bool IsTokenFileExists()
        {
            return File.Exists(tokenFilePath);
        }

        public static bool IsAppIdFileExists()
        {
            return File.Exists(appIdFilePath);
        }

        public class TokenInfo
        {
            public int tokenType;
            public long createDate;
            public long validDate;
            public string token;

            public TokenInfo(int tt, long cd, long vd, string t)
            {
                tokenType = tt;
                createDate = cd;
                validDate = vd;
                token = t;
            }

            public TokenInfo()
            {
                tokenType = 0;
                createDate = 0;
                validDate = 0;
                token = string.Empty;
            }

            /// <summary>
            /// Writes the token first, then type, create and valid dates, one per line, which is
            /// the layout FromString expects; a token that contains a newline splits into more than
            /// four parts and will not read back.
            /// </summary>
            public override string ToString()
            {
                return token + "\n" + tokenType.ToString() + "\n" + createDate.ToString() + "\n" + validDate.ToString();
            }

            public static TokenInfo FromString(string s)
            {
                TokenInfo ti = new TokenInfo();
                
                string[] arr = s.Split('\n');

                // Any other line count yields the default instance (empty token, zero fields)
                // instead of an error, but a non-numeric line in the right position makes Parse
                // throw to the caller.
                if (arr.Length != 4)
                {
                    return ti;
                }

                ti.token = arr[0];
                ti.tokenType = int.Parse(arr[1]);
                ti.createDate = long.Parse(arr[2]);
                ti.validDate = long.Parse(arr[3]);

                return ti;
            }

        }


        public static void SaveTokenToFile(TokenInfo token)
        {
            if(!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            // Overwrites any existing token file; ASCII encoding turns characters outside that
            // range into '?'.
            File.WriteAllText(tokenFilePath, token.ToString(), Encoding.ASCII);
        }

        public static TokenInfo LoadTokenFromFile()
        {
            if (!IsTokenFileExists())
            {
                return new TokenInfo();
            }
            // A missing file gives the default TokenInfo, while read or parse errors propagate
            // from here.
            return TokenInfo.FromString(File.ReadAllText(tokenFilePath, Encoding.ASCII));
        }

        static uint GetSecureRandomUInt32()
        {
            byte[] randomNumber = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomNumber);
            }
            // BitConverter uses the machine's byte order, which only matters for reproducing
            // values, not for their randomness.
            return BitConverter.ToUInt32(randomNumber, 0);
        }

        static uint[] GetRandomArr()
        {
            uint[] uiArr = new uint[] {
                    GetSecureRandomUInt32(),
                    GetSecureRandomUInt32(),
                    GetSecureRandomUInt32(),
                    GetSecureRandomUInt32()
            };
            return uiArr;
        }

        public static void SaveAppIdFile()
        {
            try
            {
                uint[] uiArr = GetRandomArr();

                // For values 1, 2, 3 and 4 the text is "1\n2\n3\n4\n"; the hash string is appended
                // with no trailing newline, so splitting the file on '\n' gives exactly five
                // parts.
                string data = uiArr[0].ToString() + "\n" + uiArr[1].ToString() +
                    "\n" + uiArr[2].ToString() + "\n" + uiArr[3].ToString() + "\n";

				data += ModbusBase.ByteArrayToString(Utils.MD5.CreateMD5(data));

				if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }
                File.WriteAllText(appIdFilePath, data, Encoding.ASCII);
            }
            catch (Exception ex)
            {
                // Failures are only logged; LoadAppIdFile then finds no readable file and falls
                // back to random values.
                Logger.LogMessage("Save appid file error: " + ex.Message);
                Logger.LogMessage(ex.StackTrace);
            }
        }

        public static uint[] LoadAppIdFile()
        {
            if(!IsAppIdFileExists())
            {
                SaveAppIdFile();
            }
            string s = string.Empty;
            try
            {
                // If reading fails, s stays empty and its split has one element, so the length
                // check below returns fresh random values.
                s = File.ReadAllText(appIdFilePath, Encoding.ASCII);
            }
            catch (Exception ex) {
                Logger.LogMessage("LoadAppIdFile error: " + ex.Message);
                Logger.LogMessage(ex.StackTrace);
            }
            
            string[] res = s.Split('\n');
            if (res.Length != 5)
            {
                // These random values are not written back, so while the file stays unreadable or
                // invalid every call produces a different identifier.
                return GetRandomArr();
            }

            // Recomputes the hash over the first four lines exactly as SaveAppIdFile built the
            // text, so any edited number or hash fails the check.
            if (!ValidateAppId(res))
            {
                return GetRandomArr();
            }
            
            return GetArr(res);
        }

        static uint[] GetArr(string[] res)
        {
            uint[] ret = new uint[] {
                    uint.Parse(res[0]),
                    uint.Parse(res[1]),
                    uint.Parse(res[2]),
                    uint.Parse(res[3])
            };
            return ret;
        }
        static bool ValidateAppId(string[] res)
        {
            string s = res[0] + "\n" + res[1] + "\n" + res[2] + "\n" + res[3] + "\n";
            string md5 = ModbusBase.ByteArrayToString(Utils.MD5.CreateMD5(s));
            // Only a zero CompareTo result counts as a match.
            int r = res[4].CompareTo(md5);
            return r == 0 ? true : false;
        }


        public static Task<bool> CheckForInternetConnectionAsync(string url)
        {
            // Ping.Send blocks, so it runs on a thread-pool thread; the 6000 ms timeout and any
            // exception, such as a host that cannot be resolved, both end in false.
            return Task.Run(() =>
            {
                try
                {
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = ping.Send(url, 6000);
                        return (reply.Status == IPStatus.Success) ? true : false;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }


        public static async Task<Tuple<bool, TokenInfo>> LoadTokenFromNet(string appId)
        {
            // Item1 false means the request could not be completed; Item2 is then the default
            // TokenInfo.
            bool b = await CheckForInternetConnectionAsync(BaseUrl);
            if(!b)
            {
                Logger.LogMessage("LoadTokenFromNet: not connected 1");
                return new Tuple<bool, TokenInfo>(false, new TokenInfo());
            }

            string url = "https://token-service.example/api/tokens.php?appId=" + appId;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(url);
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // An empty body counts as failure, whereas a parsed reply without tokens below
                    // returns true with an empty token, letting callers tell "no token issued"
                    // apart from "not reached".
                    if (responseBody.Length == 0)
                    {
                        Logger.LogMessage("LoadTokenFromNet: not connected 2");
                        return new Tuple<bool, TokenInfo>(false, new TokenInfo());
                    }

                    JObject j = JObject.Parse(responseBody);
                    var tokensArray = j["tokens"] as JArray;

                    if (tokensArray == null || tokensArray.Count == 0)
                    {
                        Logger.LogMessage("LoadTokenFromNet: not connected 3");
                        return new Tuple<bool, TokenInfo>(true, new TokenInfo());
                    }

                    // Only the first entry of the tokens array is used; others are ignored.
                    TokenInfo ti = new TokenInfo(
                        tokensArray[0]["tokenType"].ToObject<int>(),
                        tokensArray[0]["createDate"].ToObject<long>(),
                        tokensArray[0]["validDate"].ToObject<long>(),
                        (tokensArray[0]["token"]).ToString());

                    return new Tuple<bool, TokenInfo>(true, ti);
                }
            }
            // A body that is not JSON or a token entry that lacks a field fails like the request.
            catch (Exception e)
            {
                Logger.LogMessage("LoadTokenFromNet: error " + e.Message);
                Logger.LogMessage(e.StackTrace);
                return new Tuple<bool, TokenInfo>(false, new TokenInfo());
            }
        }

        public static string GetAppId()
        {
            string mbSN = "";
            uint[] arr;

            try
            {
                // Takes the SerialNumber of the first operating system instance returned and
                // stops; a null property makes ToString throw, which the catch turns into an empty
                // serial.
                ManagementObjectSearcher mbs = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectCollection moc = mbs.Get();
                foreach (ManagementObject mo in moc)
                {
                    mbSN = mo["SerialNumber"].ToString();
                    Console.WriteLine(mbSN);
                    break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                Logger.LogMessage("GetAppId an error occurred: " + ex.Message);
                mbSN = "";
            }

            // Runs whether or not WMI succeeded, so the first call on a machine also creates the
            // identifier file.
            arr = LoadAppIdFile();

            // With serial "ABC" and stored values 7, 8, 9, 10 the result is "ABC-7"; with no
            // serial it is "7-8-9-10".
            if (mbSN.Length == 0)
            {
                mbSN = arr[0].ToString() + "-" + arr[1].ToString() + "-" + arr[2].ToString() + "-" + arr[3].ToString();
            }
            else
            {
                mbSN = mbSN + "-" + arr[0].ToString();
            }

            return mbSN;
        }
    }
}
