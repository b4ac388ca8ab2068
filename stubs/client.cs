// Stand-in for the messaging client API, which no registry serves: only the members that
// modchanacl calls. It talks to the realm server stand-in (stubs/realmserver) over TCP, one
// text line a request, each answer ending with an empty line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace com.lanritro.nirvana.client
{
	public class nSessionAttributes
	{
		internal Uri rname;

		// rname is the realm's address, such as nsp://localhost:9000.
		public nSessionAttributes(string p_rname)
		{
			rname = new Uri(p_rname);
		}
	}
}

namespace com.lanritro.nirvana.nAdminAPI
{
	using com.lanritro.nirvana.client;

	public class nContainer
	{
		internal List<object> nodes = new List<object>();

		public string Name { get; internal set; }

		public IEnumerator getNodes()
		{
			return nodes.GetEnumerator();
		}

		internal nContainer folder(string p_name)
		{
			nContainer found = (nContainer) nodes.Find(n => n.GetType() == typeof(nContainer) && ((nContainer) n).Name == p_name);

			if (found == null)
			{
				found = new nContainer { Name = p_name };
				nodes.Add(found);
			}
			return found;
		}
	}

	public class nRealmNode : nContainer
	{
		private TcpClient client;
		private StreamReader reader;
		private StreamWriter writer;
		private bool authorised;
		internal string mountPath = "";

		public nRealmNode(nSessionAttributes attr)
		{
			client = new TcpClient(attr.rname.Host, attr.rname.Port);
			reader = new StreamReader(client.GetStream());
			writer = new StreamWriter(client.GetStream()) { AutoFlush = true };

			// The server is told who connects, and answers with its name and whether that subject
			// may administer the realm.
			string[] realm = ask(Environment.UserName + "@" + Dns.GetHostName())[0].Split(' ');
			Name = realm[0];
			authorised = bool.Parse(realm[1]);
		}

		public bool isAuthorised()
		{
			return authorised;
		}

		// Builds the tree: a container for each folder of a path, a leaf for each channel or queue
		// and a loaded realm node for each realm mounted at a path.
		public void waitForEntireNameSpace()
		{
			foreach (string line in ask("list"))
			{
				string[] words = line.Split(' ');
				string[] parts = words[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
				nContainer parent = this;

				for (int i = 0; i < parts.Length - 1; i++)
				{
					parent = parent.folder(parts[i]);
				}

				if (words[0] == "mount")
				{
					nRealmNode mounted = new nRealmNode(new nSessionAttributes(words[2]));
					mounted.mountPath = mountPath + words[1];
					mounted.waitForEntireNameSpace();
					parent.nodes.Add(mounted);
				}
				else
				{
					parent.nodes.Add(new nLeafNode(this, words[1], words[0] == "channel"));
				}
			}
		}

		public void close()
		{
			client.Close();
		}

		internal List<string> ask(string request)
		{
			List<string> answer = new List<string>();
			string line;

			writer.WriteLine(request);
			while (!string.IsNullOrEmpty(line = reader.ReadLine()))
			{
				answer.Add(line);
			}
			return answer;
		}
	}

	public class nLeafNode
	{
		private nRealmNode realm;
		private string path;
		private bool channel;

		internal nLeafNode(nRealmNode p_realm, string p_path, bool p_channel)
		{
			realm = p_realm;
			path = p_path;
			channel = p_channel;
		}

		public string Name
		{
			get
			{
				return path.Substring(path.LastIndexOf('/') + 1);
			}
		}

		public string getAbsolutePath()
		{
			return realm.mountPath + path;
		}

		public bool isChannel()
		{
			return channel;
		}

		public nACL getACLs()
		{
			return new nACL(realm.ask("acl " + path));
		}

		public void modACLEntry(nChannelACLEntry entry)
		{
			realm.ask("set " + path + " " + entry);
		}
	}

	public class nACL
	{
		private List<nChannelACLEntry> entries;

		internal nACL(List<string> lines)
		{
			entries = lines.Select(line => new nChannelACLEntry(line.Split(' '))).ToList();
		}

		public nChannelACLEntry find(string subject)
		{
			return entries.Find(entry => entry.subject == subject);
		}
	}

	// An entry is its subject followed by the names of the permissions it grants, as the command
	// line names them.
	public class nChannelACLEntry
	{
		internal string subject;
		private HashSet<string> permissions;

		internal nChannelACLEntry(string[] words)
		{
			subject = words[0];
			permissions = new HashSet<string>(words.Skip(1));
		}

		// A new entry for a subject, with no permissions.
		public nChannelACLEntry(string p_subject) : this(new string[] { p_subject })
		{
		}

		public override string ToString()
		{
			return string.Join(" ", permissions.Prepend(subject));
		}

		private void set(string permission, bool value)
		{
			if (value)
			{
				permissions.Add(permission);
			}
			else
			{
				permissions.Remove(permission);
			}
		}

		public bool canList()
		{
			return permissions.Contains("list_acl");
		}

		public bool canModify()
		{
			return permissions.Contains("modify_acl");
		}

		public bool hasFullPrivileges()
		{
			return permissions.Contains("full");
		}

		public bool canGetLastEID()
		{
			return permissions.Contains("last_eid");
		}

		public bool canRead()
		{
			return permissions.Contains("read");
		}

		public bool canWrite()
		{
			return permissions.Contains("write");
		}

		public bool canPurge()
		{
			return permissions.Contains("purge");
		}

		public bool canUseNamedSubscription()
		{
			return permissions.Contains("named");
		}

		public void setList(bool value)
		{
			set("list_acl", value);
		}

		public void setModify(bool value)
		{
			set("modify_acl", value);
		}

		public void setFullPrivileges(bool value)
		{
			set("full", value);
		}

		public void setGetLastEID(bool value)
		{
			set("last_eid", value);
		}

		public void setRead(bool value)
		{
			set("read", value);
		}

		public void setWrite(bool value)
		{
			set("write", value);
		}

		public void setPurge(bool value)
		{
			set("purge", value);
		}

		public void setUseNamedSubscription(bool value)
		{
			set("named", value);
		}
	}
}
