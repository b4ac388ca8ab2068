/*
 * Command-line tool that changes the ACL entry of one user and host on channels of a realm. Main
 * builds the object, and the constructor parses the arguments, connects, waits for the namespace
 * and walks it with searchNode and searchNodes. For each matching channel, setChannel loads the
 * entry, copies its flags into the permission fields, applies the +/- arguments to them and writes
 * them back. Those fields are shared state, so setCurrent must run before setChanges, and
 * setChanges before changeACLEntry.
 */
using System;
using com.lanritro.nirvana.client;

namespace com.lanritro.nirvana.nAdminAPI.apps
{
	public class modchanacl
	{
		/// <summary>
		/// Given as the user or host argument, these words are replaced by "*" in getOptions, so
		/// "everyone everywhere" produces the entry key "*@*".
		/// </summary>
		public const string everyone = "everyone";
		public const string everywhere = "everywhere";

		private string realm;
		private string name;
		private string host;
		private bool pattern;
		private bool factory;
		private bool canListAcl;
		private bool canModifyAcl;
		private bool fullPrivileges;
		private bool canGetLastEid;
		private bool canRead;
		private bool canWrite;
		private bool canPurge;
		private bool canNamed;
		private nSessionAttributes attr;
		private string channelName;
		private nRealmNode node;
		private nACL acl;
		/// <summary>
		/// The full argument list is kept so that setChanges can rescan it for +/- options after
		/// the required arguments have been read.
		/// </summary>
		private string[] changeArgs;

		public modchanacl(string[] args)
		{
			try
			{
				changeArgs = args;

				// getOptions ends the process with exit code 1 on too few or null arguments, so no
				// connection is attempted then.
				getOptions(changeArgs);

				Console.WriteLine("Connecting to " + realm);

				attr = new nSessionAttributes(realm);
				node = new nRealmNode(attr);

				// An unauthorised session is closed and the constructor returns without searching.
				if (!node.isAuthorised())
				{
					Console.WriteLine("User not authorised on this node " + realm);
					node.close();
					return;
				}

				Console.Write("waiting for namepsace construction..... ");
				// Waiting here lets the getNodes calls in the search see the whole namespace tree.
				node.waitForEntireNameSpace();
				Console.WriteLine("finished");

				searchNode(node);

				node.close();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		public virtual void setChannel(nLeafNode p_leaf)
		{
			try
			{
				acl = p_leaf.getACLs();

				Console.WriteLine("Creating new entry for " + name + "@" + host);

				// The entry key is "name@host"; an existing entry is edited in place, otherwise a
				// new one is made for that key.
				nChannelACLEntry entry = acl.find(name + "@" + host);
				if (entry == null)
				{
					entry = new nChannelACLEntry(name + "@" + host);
				}

				// Loading the current flags first means permissions not named on the command line
				// keep their existing value.
				setCurrent(entry);
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				Console.WriteLine("Current ACL Settings for " + p_leaf.Name + " on realm " + node.Name);
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				dump(entry);

				setChanges();

				// setPermissions changes and returns the same entry object, so the dump below
				// shows the values just sent.
				p_leaf.modACLEntry(changeACLEntry(entry));

				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				Console.WriteLine("New ACL Settings for " + p_leaf.Name + " on realm " + node.Name);
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				dump(entry);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// A match returns only from this level of recursion, so a parent folder's loop goes on and
		/// channels in other folders can also be changed.
		/// </summary>
		private void searchNodes(System.Collections.IEnumerator p_nodes)
		{
			while (p_nodes.MoveNext())
			{
				object obj = p_nodes.Current;

				if (obj is nLeafNode)
				{
					nLeafNode node = (nLeafNode) obj;
					string fullname = node.getAbsolutePath();

					Console.WriteLine("Found channel " + fullname);

					if (pattern)
					{
						// Substring match for %name%. The first matching channel in traversal
						// order is changed and the search of this folder stops.
						if (node.isChannel() && (fullname.IndexOf(channelName) != -1))
						{
							setChannel(node);
							return;
						}
					}
					else if (factory)
					{
						// Prefix mode: "/a/b%" became "/a/b" in getOptions, so "/a/b/c" matches.
						if (node.isChannel() && fullname.StartsWith(channelName))
						{
							setChannel(node);
							return;
						}
					}
					else if (node.isChannel() && fullname.Equals(channelName))
					{
						setChannel(node);
						return;
					}
				}
				else if (obj is nRealmNode)
				{
					// A realm node found inside the tree is searched through searchNode, which
					// prints it and catches its own errors.
					searchNode((nRealmNode)obj);
				}
				else if (obj is nContainer)
				{
					// Containers recurse on their children with the same match settings.
					searchNodes(((nContainer) obj).getNodes());
				}
			}
		}

		/// <summary>
		/// Exceptions are printed here, so a failure inside one realm does not stop the traversal
		/// that called it.
		/// </summary>
		private void searchNode(nRealmNode p_node)
		{
			try
			{
				Console.WriteLine("Found node " + p_node.Name);

				searchNodes(p_node.getNodes());
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Override point for how the entry is changed before it is saved; by default it copies the
		/// permission fields onto the entry.
		/// </summary>
		public virtual nChannelACLEntry changeACLEntry(nChannelACLEntry aclEntry)
		{
			return setPermissions(aclEntry);
		}

		/// <summary>
		/// Replaces the subject used by setChannel; unlike getOptions, it does not map "everyone"
		/// or "everywhere" to "*".
		/// </summary>
		public virtual void setSubject(string p_name, string p_host)
		{
			name = p_name;
			host = p_host;
		}

		public virtual void setCurrent(nChannelACLEntry entry)
		{
			canListAcl = entry.canList();
			canModifyAcl = entry.canModify();
			fullPrivileges = entry.hasFullPrivileges();
			canGetLastEid = entry.canGetLastEID();
			canRead = entry.canRead();
			canWrite = entry.canWrite();
			canPurge = entry.canPurge();
			canNamed = entry.canUseNamedSubscription();
		}

		/// <summary>
		/// Writes all eight permission fields onto the entry, including the named-subscription
		/// flag.
		/// </summary>
		public virtual nChannelACLEntry setPermissions(nChannelACLEntry aclEntry)
		{
			aclEntry.setList(canListAcl);
			aclEntry.setModify(canModifyAcl);
			aclEntry.setFullPrivileges(fullPrivileges);
			aclEntry.setGetLastEID(canGetLastEid);
			aclEntry.setRead(canRead);
			aclEntry.setWrite(canWrite);
			aclEntry.setPurge(canPurge);
			aclEntry.setUseNamedSubscription(canNamed);

			return aclEntry;
		}

		public virtual void dump(nChannelACLEntry entry)
		{
			Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
			Console.WriteLine("List ACL               : " + entry.canList());
			Console.WriteLine("Set ACL                : " + entry.canModify());
			Console.WriteLine("Full Privileges        : " + entry.hasFullPrivileges());
			Console.WriteLine("Get Last EID           : " + entry.canGetLastEID());
			Console.WriteLine("Read channel           : " + entry.canRead());
			Console.WriteLine("Write to channel       : " + entry.canWrite());
			Console.WriteLine("Purge channel          : " + entry.canPurge());
			Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
		}

		/// <summary>
		/// Prints the pending field values rather than an entry's values.
		/// </summary>
		public virtual void dump()
		{
			Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
			Console.WriteLine("ACL will be set to.... ");
			Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
			Console.WriteLine("List ACL               : " + canListAcl);
			Console.WriteLine("Set ACL                : " + canModifyAcl);
			Console.WriteLine("Full Privileges        : " + fullPrivileges);
			Console.WriteLine("Get Last EID           : " + canGetLastEid);
			Console.WriteLine("Read channel           : " + canRead);
			Console.WriteLine("Write to channel       : " + canWrite);
			Console.WriteLine("Purge channel          : " + canPurge);
			Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
		}

		public virtual void getOptions(string[] args)
		{
			// At least four arguments are required: realm, user, host and channel name.
			if ((args == null) || (args.Length < 4))
			{
				Usage();
				Environment.Exit(1);
			}
			realm = args[0];

			if (realm == null)
			{
				Usage();
				Environment.Exit(1);
			}

			name = args[1];
			if (name == null)
			{
				Usage();
				Environment.Exit(1);
			}
				// does user want to add ALL the users into this ACL?
			else if (name.Equals(everyone))
			{
				name = "*";
			}

			host = args[2];
			if (host == null)
			{
				Usage();
				Environment.Exit(1);
			}
				// does user want to add ALL the users into this ACL on EVERY machine?
			else if (host.Equals(everywhere))
			{
				host = "*";
			}

			channelName = args[3];
			if (channelName == null)
			{
				Usage();
				Environment.Exit(1);
			}

			// "%foo%" loses both percent signs and selects substring matching on "foo"; "/a/b%"
			// loses the trailing one and selects prefix matching; "%foo" keeps its text and is
			// matched exactly. A lone "%" starts and ends with "%", so the second Substring gets
			// length -1 and throws, and the constructor prints the message.
			if (channelName.IndexOf("%") != -1)
			{
				if (channelName.StartsWith("%") && channelName.EndsWith("%"))
				{
					channelName = channelName.Substring(1);
					channelName = channelName.Substring(0, channelName.Length - 1);
					pattern = true;
				}

				// After the pattern branch has stripped both signs, this check normally fails, so
				// pattern and factory are not both set for "%foo%".
				if (channelName.EndsWith("%"))
				{
					channelName = channelName.Substring(0, channelName.Length - 1);
					factory = true;
				}
			}
		}

		/// <summary>
		/// Arguments are applied in order, so later ones win: "+all_perms -write" leaves write
		/// false. Items not beginning with + or - are skipped, and unknown permission names are
		/// printed but change nothing.
		/// </summary>
		public virtual void setChanges()
		{
			for (int i = 0; i < changeArgs.Length; i++)
			{
				bool plus;

				if (changeArgs[i].StartsWith("+"))
				{
					plus = true;
				}
				else if (changeArgs[i].StartsWith("-"))
				{
					plus = false;
				}
				else
				{
					continue;
				}

				string changeMe = changeArgs[i].Substring(1);

				Console.WriteLine("operation " + plus + " for permission " + changeMe);

				if (changeMe.Equals("list_acl"))
				{
					canListAcl = plus;
				}
				else if (changeMe.Equals("modify_acl"))
				{
					canModifyAcl = plus;
				}
				else if (changeMe.Equals("full"))
				{
					fullPrivileges = plus;
				}
				else if (changeMe.Equals("last_eid"))
				{
					canGetLastEid = plus;
				}
				else if (changeMe.Equals("read"))
				{
					canRead = plus;
				}
				else if (changeMe.Equals("write"))
				{
					canWrite = plus;
				}
				else if (changeMe.Equals("purge"))
				{
					canPurge = plus;
				}
				else if (changeMe.Equals("named"))
				{
					canNamed = plus;
				}
				else if (changeMe.Equals("all_perms"))
				{
					// all_perms leaves fullPrivileges unchanged; it is set only by "full".
					canListAcl = plus;
					canModifyAcl = plus;
					canGetLastEid = plus;
					canRead = plus;
					canWrite = plus;
					canPurge = plus;
					canNamed = plus;
				}
			}
		}

		/// <summary>
		/// Exit code is 0 whenever the constructor returns, including after errors it caught and
		/// printed; only argument failures in getOptions exit with 1.
		/// </summary>
		private static void Main(string[] args)
		{
			new modchanacl(args);
			Environment.Exit(0);
		}


		/// <summary>
		/// Prints the command syntax; every caller exits with code 1 right after it.
		/// </summary>
		private static void Usage()
		{
			Console.WriteLine("Usage ...\n");
			Console.WriteLine("nchangechanacl <rname> <user> <host> <channel name> [+/-list_acl] [+/-modify_acl] [+/-full] [+/-last_eid] [+/-read] [+/-write] [+/-purge] [+/-named] [+/-all_perms]\n");
			Console.WriteLine("<Required Arguments> \n");
			Console.WriteLine("<rname> - the rname of the server to connect to"); 
			Console.WriteLine("<user> - User name parameter for the channel to change the ACL entry for");
			Console.WriteLine("<host> - Host name parameter for the channel to change the ACL entry for");
			Console.WriteLine("<channel name> - Channel name parameter for the channel to change the ACL entry for");
			Console.WriteLine("\n[Optional Arguments] \n");
			Console.WriteLine("[+/-] - Prepending + or - specifies whether to add or remove a permission");
			Console.WriteLine("[list_acl] - Specifies that the list acl permission should be added/removed");
			Console.WriteLine("[modify_acl] - Specifies that the modify acl permission should be added/removed");
			Console.WriteLine("[full] - Specifies that the full permission should be added/removed");
			Console.WriteLine("[last_eid] - Specifies that the get last EID permission should be added/removed");
			Console.WriteLine("[read] - Specifies that the read permission should be added/removed");
			Console.WriteLine("[write] - Specifies that the write permission should be added/removed");
			Console.WriteLine("[purge] - Specifies that the purge permission should be added/removed");
			Console.WriteLine("[named] - Specifies that the used named subscriber permission should be added/removed");
			Console.WriteLine("[all_perms] - Specifies that all permissions should be added/removed");
		}
	}
}
