/*
 * Tests the modchanacl tool end to end against real realm server processes. Most tests write a
 * realm file, start a realm server on a free loopback port, and run the tool in this process with
 * its console output captured. They then read an ACL entry back through the client API to check
 * what the server now holds. startRealm learns each server's port from the server's first printed
 * line, and Dispose kills every server a test started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.lanritro.nirvana.client;
using com.lanritro.nirvana.nAdminAPI;
using com.lanritro.nirvana.nAdminAPI.apps;
using Xunit;

// One class, so the tests that capture the console never run in parallel.
public class modchanacltests : IDisposable
{
	private List<Process> servers = new List<Process>();

	public void Dispose()
	{
		// xUnit builds a new instance for each test, so this kills only the servers that this test
		// started.
		servers.ForEach(server => server.Kill());
	}

	// Starts the realm server stand-in on a free loopback port with a realm of these lines.
	private string startRealm(params string[] lines)
	{
		string file = Path.GetTempFileName();

		File.WriteAllLines(file, lines);
		// Port 0 lets the server pick any free port, so tests never collide on a fixed one.
		Process server = start("realmserver.dll", "0", file);
		servers.Add(server);
		return "nsp://localhost:" + server.StandardOutput.ReadLine().Split(' ').Last();
	}

	private static Process start(string program, params string[] args)
	{
		// Runs "dotnet <test directory>/<program> args...", so the program's dll must sit beside
		// the test assembly.
		ProcessStartInfo info = new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, program)));

		// Redirected so startRealm can read the port line and the usage test can read the printed
		// text.
		info.RedirectStandardOutput = true;
		return Process.Start(info);
	}

	// Runs the tool as its Main does and returns what it printed.
	private static string run(params string[] args)
	{
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();

		// Console.Out is process-wide, and the finally restores it even if the constructor throws.
		Console.SetOut(output);
		try
		{
			new modchanacl(args);
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	// Reads an entry back from the realm through the client API, as the names of its permissions.
	private static string permissions(string rname, string path, string subject)
	{
		nRealmNode realm = new nRealmNode(new nSessionAttributes(rname));
		realm.waitForEntireNameSpace();
		// If either the path or the subject is absent, find returns null and the test fails with
		// an exception on the next call.
		nChannelACLEntry entry = find(realm.getNodes(), path).getACLs().find(subject);
		realm.close();
		bool[] granted = { entry.canList(), entry.canModify(), entry.hasFullPrivileges(), entry.canGetLastEID(), entry.canRead(), entry.canWrite(), entry.canPurge(), entry.canUseNamedSubscription() };
		string[] names = { "list_acl", "modify_acl", "full", "last_eid", "read", "write", "purge", "named" };
		// Names follow this fixed order, not the server's, so granted list_acl and write always
		// gives "list_acl write".
		return string.Join(" ", names.Where((name, i) => granted[i]));
	}

	private static nLeafNode find(IEnumerator nodes, string path)
	{
		while (nodes.MoveNext())
		{
			// Anything that is not a leaf is a container or realm node, searched recursively; a
			// null result just moves on. getAbsolutePath adds the mount path, so mounted leaves
			// match by their full path.
			nLeafNode leaf = nodes.Current as nLeafNode ?? find(((nContainer) nodes.Current).getNodes(), path);

			if (leaf != null && leaf.getAbsolutePath() == path)
			{
				return leaf;
			}
		}
		return null;
	}

	[Fact]
	public void changesTheNamedPermissionsOfAnExactChannel()
	{
		string rname = startRealm("realm test", "admin *@*", "channel /orders/eu", "acl bob@host1 list_acl read", "channel /orders/us", "acl bob@host1 read");

		Assert.Contains("Current ACL Settings for eu on realm test", run(rname, "bob", "host1", "/orders/eu", "+write", "-read"));
		Assert.Equal("list_acl write", permissions(rname, "/orders/eu", "bob@host1"));
		Assert.Equal("read", permissions(rname, "/orders/us", "bob@host1"));
	}

	[Fact]
	public void patternsChangeAMatchingChannelAndNeverAQueue()
	{
		string rname = startRealm("realm test", "admin *@*", "queue /orders/inbox", "acl *@* read", "channel /orders/eu", "acl *@* read");

		run(rname, "everyone", "everywhere", "%ders%", "+write");
		run(rname, "everyone", "everywhere", "/ord%", "+purge");
		Assert.Equal("read write purge", permissions(rname, "/orders/eu", "*@*"));
		Assert.Equal("read", permissions(rname, "/orders/inbox", "*@*"));
	}

	[Fact]
	public void missingArgumentsPrintUsageAndExitWithOne()
	{
		// Only three arguments are given, so the channel path and flags are missing.
		Process tool = start("nchangechanacl.dll", "nsp://localhost:9000", "bob", "host1");

		Assert.Contains("Usage", tool.StandardOutput.ReadToEnd());
		tool.WaitForExit();
		Assert.Equal(1, tool.ExitCode);
	}

	[Fact]
	public void aRealmThatDoesNotListYouIsNotChanged()
	{
		string rname = startRealm("realm test", "admin nobody@*", "channel /orders/eu", "acl bob@host1 read");

		Assert.Contains("User not authorised on this node " + rname, run(rname, "bob", "host1", "/orders/eu", "+write"));
		Assert.Equal("read", permissions(rname, "/orders/eu", "bob@host1"));
	}

	[Fact]
	public void laterFlagsOverrideEarlierOnesAndAllPermsSetsSeven()
	{
		string rname = startRealm("realm test", "admin *@*", "channel /orders/eu", "acl bob@host1");

		// The expected list holds every permission except full and read.
		run(rname, "bob", "host1", "/orders/eu", "+read", "+all_perms", "-read");
		Assert.Equal("list_acl modify_acl last_eid write purge named", permissions(rname, "/orders/eu", "bob@host1"));
	}

	[Fact]
	public void aChannelOnAMountedRealmIsFoundAndChanged()
	{
		string remote = startRealm("realm remote", "admin *@*", "channel /stock/items", "acl bob@host1 read");
		string rname = startRealm("realm test", "admin *@*", "channel /orders/eu", "acl bob@host1 read", "mount /remote " + remote);

		run(rname, "bob", "host1", "/remote/stock/items", "+write");
		Assert.Equal("read write", permissions(remote, "/stock/items", "bob@host1"));
	}

	[Fact]
	public void aMissingEntryIsCreatedAndAWrongPortPrintsItsError()
	{
		string rname = startRealm("realm test", "admin *@*", "channel /orders/eu", "acl bob@host1 read");

		run(rname, "carol", "host1", "/orders/eu", "+write");
		Assert.Equal("write", permissions(rname, "/orders/eu", "carol@host1"));
		Assert.Equal("read", permissions(rname, "/orders/eu", "bob@host1"));
		// Nothing is expected to listen on port 1, so the tool's output must carry the socket's
		// refusal message.
		Assert.Contains("Connection refused", run("nsp://localhost:1", "bob", "host1", "/orders/eu", "+write"));
	}
}
