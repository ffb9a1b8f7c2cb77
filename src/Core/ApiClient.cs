using System.Configuration;
using System.Net;

namespace App.Chat
{
    /// <summary>
    /// The web client of every request: relative addresses resolve against the server named by
    /// ServerAddress in the program's settings file.
    /// </summary>
    public class ApiClient : WebClient
    {
        public ApiClient()
        {
            BaseAddress = ConfigurationManager.AppSettings["ServerAddress"];
        }
    }
}
