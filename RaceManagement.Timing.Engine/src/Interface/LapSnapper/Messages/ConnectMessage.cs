/*
 * Builds a request message that holds its password as one single-character string per char.
 */
using System.Linq;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class ConnectMessage : LapSnapperMessage 
    {
        public ConnectMessage(char[] password) : base(6000)
        {
            Password = password.Select(x => x.ToString()).ToArray();
        }

        public string[] Password { get; set; }
    }
}
