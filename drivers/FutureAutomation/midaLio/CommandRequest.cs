/*
 * Carries a command name and optional parameters from the driver's DoCommand and property setter
 * to TriggerCommand on its thread.
 */
namespace midaLio
{
    internal sealed class CommandRequest
    {
        private string cmd;
        private string[] parameters;

        /// <summary>
        /// The parameter array may be null; the toggle request from the property setter passes
        /// null.
        /// </summary>
        public CommandRequest(string command, string[] parameter)
        {
            Command(command);
            Parameters(parameter);
        }

        public string Command()
        {
            return cmd;
        }

        public void Command(string command)
        {
            cmd = command;
        }

        public string[] Parameters()
        {
            return parameters;
        }

        public void Parameters(string[] parameter)
        {
            parameters = parameter;
        }
    }
}
