/*
 * Runs the built BREClient and urlaffsetup programs as child processes under mono and checks what
 * they print and the files they leave behind. BREClient reads either the sample folder or a
 * temporary copy with one piece of text swapped to force a failure. The urlaffsetup test points
 * HOME and MONO_REGISTRY_PATH at fresh temporary folders, so mono's file-backed user and machine
 * registries live there. All paths are fixed once from the folder that holds RuleLab.slnx, and the
 * programs must already be built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RuleLab.Tests
{
	/// <summary>
	/// Starts the built programs under mono, as a user would
	/// </summary>
	public class ProgramTests
	{
		static readonly string m_root = FindRoot();
		static readonly string m_sample = Path.Combine(m_root, "stubs", "RuleLabBRE", "sample");
		static readonly string m_breClient = Path.Combine(m_root, "src", "BREClient", "bin", "Debug", "net48", "BREClient.exe");
		static readonly string m_urlaffsetup = Path.Combine(m_root, "src", "urlaffsetup", "bin", "Debug", "net48", "urlaffsetup.exe");
		const string m_keyPath = "software/digital river/softwarepassport/talvatec technologies llc/rulelab.net server/0/values.xml";

		[Fact]
		public void BREClientChainsTheSampleOverPasses()
		{
			string work = NewTempFolder();
			string output = RunBREClient(work, m_sample, "dynrules.xml");

			Assert.Contains("BRE Reasoning - Builder Reputation:", output);
			Assert.Contains("<rule>Reputable Builder</rule>", output);
			string appOut = File.ReadAllText(Path.Combine(work, "AppOutputData.xml"));
			Assert.Contains("<BuilderReputation>good</BuilderReputation>", appOut);
			Assert.Contains("<LoanDecision>approve</LoanDecision>", appOut);
			Assert.Contains("<LoanType>jumbo</LoanType>", appOut);
			Assert.True(File.Exists(Path.Combine(work, "BREState2.xml")));
			Assert.True(File.Exists(Path.Combine(work, "BREReasoning.xml")));
		}

		[Theory]
		[InlineData("appinput.xml", "<YearsInBusiness>15<", "<YearsInBusiness>fifteen<", "YearsInBusiness - 'fifteen' is not a number")]
		[InlineData("rules.xml", "<atom>Good Credit</atom>", "<atom>Credit History</atom>", "The atom Credit History does not exist")]
		public void BREClientPrintsTheErrorsOfAFailedRun(string file, string from, string to, string error)
		{
			string folder = NewTempFolder();
			foreach (string sampleFile in Directory.GetFiles(m_sample))
				File.Copy(sampleFile, Path.Combine(folder, Path.GetFileName(sampleFile)));
			string path = Path.Combine(folder, file);
			// Each case swaps one piece of sample text: a word where a number was expected trips
			// RuleLab's number check, and an atom name with no entry makes the atom lookup throw.
			File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
			string work = NewTempFolder();

			string output = RunBREClient(work, folder);

			// The run still has to exit with code 0, which Mono asserts. Failure shows only in the
			// printed error, the failure status and the missing first state file.
			Assert.StartsWith(error + "\r\nApplication data document:", output);
			Assert.Contains("<status>failure</status>", File.ReadAllText(Path.Combine(work, "BREStatus.xml")));
			Assert.False(File.Exists(Path.Combine(work, "BREState1.xml")));
		}

		[Fact]
		public void UrlaffsetupCopiesTheUserBuyUrlToTheMachineOnce()
		{
			string home = NewTempFolder();
			string machine = NewTempFolder();
			string buyUrl = Path.Combine(Path.GetDirectoryName(m_urlaffsetup), "Buy.url");
			// Deleting the shortcut first means the later reads see only what this run wrote.
			// File.Delete does nothing when the file is absent.
			File.Delete(buyUrl);

			SetUserBuyUrl(home, "https://example.com/buy");
			Mono(home, home, machine, m_urlaffsetup);
			Assert.Contains(">https://example.com/buy</value>", File.ReadAllText(Path.Combine(machine, "LocalMachine", m_keyPath)));
			Assert.Equal("[InternetShortcut]\r\nURL=https://example.com/buy\r\n", File.ReadAllText(buyUrl));

			// The second run changes only the user value. The machine value must keep the first
			// URL while Buy.url follows the new one.
			SetUserBuyUrl(home, "https://example.com/other");
			Mono(home, home, machine, m_urlaffsetup);
			Assert.Contains(">https://example.com/buy</value>", File.ReadAllText(Path.Combine(machine, "LocalMachine", m_keyPath)));
			Assert.Contains("URL=https://example.com/other\r\n", File.ReadAllText(buyUrl));
		}

		static void SetUserBuyUrl(string home, string url)
		{
			// The user registry sits under HOME/.mono/registry/CurrentUser, one folder per key
			// segment, and values.xml holds the single BuyURL string.
			string path = Path.Combine(home, ".mono", "registry", "CurrentUser", m_keyPath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "<values><value name=\"BuyURL\" type=\"string\">" + url + "</value></values>");
		}

		static string RunBREClient(string work, string folder, params string[] dynRules)
		{
			string[] args = { m_breClient, folder, "references.xml", "atoms.xml", "facts.xml", "rules.xml", "appinput.xml" };
			// A null home leaves the environment untouched, so machine is ignored here.
			return Mono(work, null, null, args.Concat(dynRules).ToArray());
		}

		/// <summary>
		/// Run a program under mono in the work folder, with HOME and
		/// MONO_REGISTRY_PATH when home is given; returns what it printed
		/// </summary>
		static string Mono(string work, string home, string machine, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", args) { WorkingDirectory = work, RedirectStandardOutput = true };
			if (home != null)
			{
				start.Environment["HOME"] = home;
				start.Environment["MONO_REGISTRY_PATH"] = machine;
			}
			using Process process = Process.Start(start);
			// Standard output is read to the end before waiting, so a full pipe buffer cannot
			// block the child. Standard error is not redirected.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
			return output;
		}

		static string NewTempFolder()
		{
			// The folders carry the rulelab prefix and are never removed by these tests.
			return Directory.CreateTempSubdirectory("rulelab").FullName;
		}

		static string FindRoot()
		{
			// Climbs from the test binary folder one parent at a time until a folder holds the
			// solution file.
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "RuleLab.slnx")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}
}
