/*
 * Event arguments that pair an APIResponse with the command string it belongs to. Both properties
 * stay settable after construction.
 */
using Fds.IFAPI;
using System;

namespace WelteRel.Helpers
{
    public class CommandReceivedEventArgs : EventArgs
    {
        public APIResponse Response { get; set; }
        public string CommandString { get; set; }
        public CommandReceivedEventArgs(APIResponse response, string commandString)
        {
            Response = response;
            CommandString = commandString;
        }
    }


}
