// Stand-in for the client library of the server that commands the DAS hardware; neither the
// library, the server nor the hardware can be had here. It plays a DAS on this machine with two
// hardware subsystems and answers only the commands that the firmware updater sends.

using System.Collections.Generic;
using System.Net;

namespace MNetCom
{
	public class MNetComClient
	{
		/// <summary>The subsystems of the played DAS, by name, with their hardware types</summary>
		private static readonly Dictionary<string, string> SubSystems = new Dictionary<string, string>
		{
			{"DigitalLynxSX1", "DigitalLynxSX"},
			{"SAT2_1", "SAT2"}
		};

		private bool connected;

		/// <summary>Connects only to a loopback address, where the played DAS lives</summary>
		public bool ConnectToServer(string server)
		{
			IPAddress address;
			this.connected = IPAddress.TryParse(server, out address) && IPAddress.IsLoopback(address);
			return this.connected;
		}

		/// <summary>Fails until connected; a subsystem or command it doesn't have answers -1</summary>
		public bool SendCommand(string command, ref string reply)
		{
			if (!this.connected)
			{
				return false;
			}
			string[] words = command.Split(' ');
			string type;
			reply = "-1";
			if (words.Length == 2 && words[0] == "-GetHardwareSubSystemInformation" && SubSystems.TryGetValue(words[1], out type))
			{
				reply = "0 " + type + " " + words[1];
			}
			else if (words.Length == 3 && words[0] == "-SendBinaryCommand" && SubSystems.ContainsKey(words[1]) && words[2] == "010002F0AA")
			{
				reply = "0 020002F000";
			}
			return true;
		}
	}
}
