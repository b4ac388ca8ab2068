// Stand-in for the messaging realm server, which can't be had here: it serves one realm, read
// from a realm file, to the client API stand-in (stubs/client.cs) on loopback, and keeps the ACL
// changes it is sent in memory.
// Usage: realmserver <port, 0 for any free one> <realm file>
// The realm file, one item a line:
//   realm <name>
//   admin <user@host>            a subject that may administer the realm, * for any part
//   channel <path> | queue <path>
//   acl <user@host> <permission>...   an entry of the channel or queue above
//   mount <path> <rname>         another realm mounted at path
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

class realmserver
{
	private static string realmName;
	private static List<string> admins = new List<string>();
	private static List<string> nameSpace = new List<string>();
	private static Dictionary<string, List<string>> acls = new Dictionary<string, List<string>>();

	private static void Main(string[] args)
	{
		List<string> entries = null;

		foreach (string line in File.ReadAllLines(args[1]))
		{
			string[] words = line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);

			if (words.Length == 0)
			{
				continue;
			}
			else if (words[0] == "realm")
			{
				realmName = words[1];
			}
			else if (words[0] == "admin")
			{
				admins.Add(words[1]);
			}
			else if (words[0] == "acl")
			{
				entries.Add(string.Join(" ", words.Skip(1)));
			}
			else
			{
				nameSpace.Add(string.Join(" ", words));
				entries = acls[words[1]] = new List<string>();
			}
		}

		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("realm " + realmName + " listening on port " + ((IPEndPoint) listener.LocalEndpoint).Port);

		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			Task.Run(() => serve(client));
		}
	}

	// The first line names the connecting subject; each later line is a request: "list",
	// "acl <path>" or "set <path> <subject> <permission>...".
	private static void serve(TcpClient client)
	{
		using (client)
		{
			StreamReader reader = new StreamReader(client.GetStream());
			StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			string[] subject = reader.ReadLine().Split('@');
			bool authorised = admins.Select(admin => admin.Split('@')).Any(admin => (admin[0] == "*" || admin[0] == subject[0]) && (admin[1] == "*" || admin[1] == subject[1]));
			string line;

			writer.WriteLine(realmName + " " + authorised + "\n");
			while ((line = reader.ReadLine()) != null)
			{
				string[] words = line.Split(' ');

				lock (acls)
				{
					if (words[0] == "list")
					{
						nameSpace.ForEach(writer.WriteLine);
					}
					else if (words[0] == "acl")
					{
						acls[words[1]].ForEach(writer.WriteLine);
					}
					else if (words[0] == "set")
					{
						string entry = string.Join(" ", words.Skip(2));

						acls[words[1]].RemoveAll(e => e.Split(' ')[0] == words[2]);
						acls[words[1]].Add(entry);
						Console.WriteLine("ACL of " + words[1] + " set to " + entry);
					}
				}
				writer.WriteLine();
			}
		}
	}
}
