/*
 * Builds outgoing decoder requests. Each instance pairs a numeric command id with an ordered list
 * of CommandParameter objects. GetBytes renders them as a semicolon-separated ASCII line, framed
 * by a start byte and CR LF. The static properties hand out preconfigured instances; callers fill
 * in parameter values through Parameters before calling GetBytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    public class Command
    {
        private const int SOR = 1; //Start Of Request
        private const int CR = 13; //Carriage Return
        private const int LF = 10; //Line Feed
        private static readonly string RESPONSE_SEPARATOR = '\t'.ToString();
        private const string REQUEST_SEPARATOR = ";";

        private int id;
        private readonly List<CommandParameter> parameters;

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to that list show up in
        /// GetBytes. A null list makes GetBytes throw when it enumerates it.
        /// </summary>
        public Command(int id, List<CommandParameter> parameters)
        {
            this.id = id;
            this.parameters = parameters;
        }

        public int CommandId
        {
            get { return this.id; }
        }

        public CommandParameter[] Parameters
        {
            // The array is new on each call but holds the same CommandParameter objects, so
            // setting Value on an element changes what GetBytes sends next.
            get { return this.parameters.ToArray(); }
        }

        public void ParseResponse(string[] response)
        {
        }

        public byte[] GetBytes()
        {
            // The header is a question mark, three separators, the id in decimal and a separator.
            // For example, SwitchProtocol (0x25) with value "0" gives "?;;;37;0;", and Reset gives
            // "?;;;0;".
            StringBuilder command = new StringBuilder(string.Format("?{0}{0}{0}{1}{0}", REQUEST_SEPARATOR, id));
            foreach (var parameter in parameters)
            {
                // Each value, or its default when unset, is followed by a separator, so an empty
                // value still keeps its slot.
                command.AppendFormat("{0}{1}", parameter.Value, REQUEST_SEPARATOR);
            }

            // Encoding.ASCII turns any non-ASCII character into '?'.
            byte[] commandBytes = Encoding.ASCII.GetBytes(command.ToString());

            // The three extra bytes are the start byte in front and CR LF at the end; "?;;;37;0;"
            // is 9 text bytes in a 12-byte frame.
            byte[] bytes = new byte[commandBytes.Length + 3];
            bytes[0] = SOR;
            commandBytes.CopyTo(bytes, 1);
            bytes[bytes.Length - 2] = CR;
            bytes[bytes.Length - 1] = LF;
            return bytes;
        }

        //#### COMMAND (4.2.7)
        public static Command SwitchProtocol
        {
            // Every access builds a new Command, so values set on one returned instance never
            // carry over to the next.
            get { return new Command(0x25, new List<CommandParameter> { new CommandParameter("Protocol Number", "0") }); }
        }
        
        //#### COMMAND (4.2.14)
        public static Command Reset
        {
            get { return new Command(0x00, new List<CommandParameter>()); }
        }

        //#### COMMAND (4.2.13)
        public static Command ResendRecord
        {
            get { return new Command(0x02, new List<CommandParameter> { new CommandParameter("Record Seq. Num.", "") }); }
        }

        //#### COMMAND (4.2.12)
        public static Command ResendPassings
        {
            get { return new Command(0x0D, new List<CommandParameter> { new CommandParameter("Sub-command", ""), new CommandParameter("Passing Index", "") }); }
        }

        //#### COMMAND (4.2.11)
        public static Command ResendAllPassings
        {
            get { return new Command(0x01, new List<CommandParameter> { new CommandParameter("Record Seq. Num.", "") }); }
        }

        //#### COMMAND (4.2.10)
        public static Command ClearPassings
        {
            get { return new Command(0x0C, new List<CommandParameter>()); }
        }

        //#### COMMAND (4.2.33)
        public static Command AskVersion
        {
            get { return new Command(0x21, new List<CommandParameter>()); }
        }

        //#### COMMAND (4.2.5)
        public static Command TimeReset
        {
            get { return new Command(0x0B, new List<CommandParameter>()); }
        }

        //#### COMMAND (4.2.6)
        public static Command TimePreset
        {
            get { return new Command(0x05, new List<CommandParameter> { new CommandParameter("Preset Time", "") }); }
        }

        //#### COMMAND (4.2.23)
        public static Command TimeGet
        {
            get { return new Command(0x0A, new List<CommandParameter>()); }
        }

        //#### COMMAND (4.2.31)
        public static Command GetIPAddress
        {
            get { return new Command(0x43, new List<CommandParameter> { new CommandParameter("Ethernet port", "") }); }
        }

        //#### COMMAND (4.2.32)
        public static Command SetIPAddress
        {
            get { return new Command(0x43, new List<CommandParameter>
            {
                new CommandParameter("IP Address 3", ""),
                new CommandParameter("IP Address 2", ""),
                new CommandParameter("IP Address 1", ""),
                new CommandParameter("IP Address 0", "")
            }); }
        }
    }
}
