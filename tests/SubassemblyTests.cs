/*
 * Runs the host program in a separate mono process against the built subassembly library and
 * checks what it prints. The constructor copies the built XAML files and Subassembly.dll into a
 * new subassembly folder, and each test then chooses which host files Run copies beside
 * Civil3D.exe. Which files are present decides the expected outcome: proxy output for each of the
 * four calls, a severe corridor error line per call, or exit code 1 with a message. The proxy
 * tests also check when the generated proxy DLL is reused or rebuilt.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CSharp;
using Xunit;

namespace Subassembly.Tests
{
	// Each test lays out a host folder and a subassembly folder in a new temporary folder and starts
	// Civil3D.exe on one subassembly, as Civil 3D would, then reads what the run printed.
	public class SubassemblyTests : IDisposable
	{
		public static readonly TheoryData<string> RuntimeClasses = new TheoryData<string>
		{
			"Curb_rectangular", "Channel", "Curb_with_chamfer", "Curb_with_rounding_and_paving_gutter",
			"Curb_with_rounding_and_concrete_gutter", "Curb_rectangular_and_concrete_gutter"
		};

		public static readonly TheoryData<string, string> ProxyClasses = new TheoryData<string, string>
		{
			{ "FŐÚT_Bevágás", "132516de4a014809a6ab1b6194c32e15" }, { "FŐÚT_Átmenő_sáv", "c344837d3b3b48dda7fb1238b4df73ad" }
		};

		/// <summary>
		/// Host and subassembly build outputs are taken as siblings of the test binaries' folder,
		/// under "host" and "Subassembly".
		/// </summary>
		static readonly string Build = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..");
		/// <summary>
		/// Same four calls, in the same order, that Civil3D.exe invokes, so expected output lines
		/// can be built from it.
		/// </summary>
		static readonly string[] Calls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
		readonly string _host, _subassemblies;

		public SubassemblyTests()
		{
			// A random folder name gives each test instance its own host and subassembly folders.
			string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			_host = Directory.CreateDirectory(Path.Combine(root, "host")).FullName;
			_subassemblies = Directory.CreateDirectory(Path.Combine(root, "Subassembly")).FullName;
			string built = Path.Combine(Build, "Subassembly");
			foreach (string file in Directory.GetFiles(built, "*.xaml").Append(Path.Combine(built, "Subassembly.dll")))
				File.Copy(file, Path.Combine(_subassemblies, Path.GetFileName(file)));
		}

		public void Dispose()
		{
			// Deleting the parent of the host folder removes the whole temporary root, subassembly
			// folder included.
			Directory.Delete(Path.GetDirectoryName(_host), true);
		}

		// Copies Civil3D.exe and the named stand-ins into the host folder, starts it on the class, and returns its exit code and output.
		(int exit, string[] output, string error) Run(string className, params string[] standIns)
		{
			// Files already in the host folder are skipped, so later Run calls in one test keep
			// earlier copies, changed timestamps and deletions.
			foreach (string file in standIns.Append("Civil3D.exe").Where(file => !File.Exists(Path.Combine(_host, file))))
				File.Copy(Path.Combine(Build, "host", file), Path.Combine(_host, file));
			var start = new ProcessStartInfo("mono", $"\"{Path.Combine(_host, "Civil3D.exe")}\" \"{Path.Combine(_subassemblies, "Subassembly.dll")}\" Subassembly.{className}")
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
			};
			// Makes mono write UTF-8, matching the decoding set above, so non-ASCII class names
			// such as the proxy classes' survive.
			start.EnvironmentVariables["LANG"] = "C.UTF-8";
			using (Process process = Process.Start(start))
			{
				// Standard error is read asynchronously while standard output is read to the end,
				// so neither redirected pipe can fill and stall the child.
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Empty lines are dropped and the error text trimmed, so a silent run gives an
				// empty array and "".
				return (process.ExitCode, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), error.Result.Trim());
			}
		}

		static void AssertReachesRuntime(string className, (int exit, string[] output, string error) run)
		{
			Assert.Equal("", run.error);
			Assert.Equal(0, run.exit);
			Assert.Equal(Calls.Select(call => className + ": " + call), run.output);
		}

		static void AssertSevereErrorOnEachCall(string className, string start, string end, (int exit, string[] output, string error) run)
		{
			Assert.Equal(0, run.exit);
			Assert.Equal(Calls.Length, run.output.Length);
			// RecordError prints "level source: message", so each line starts with "Severe", the
			// class name and a colon.
			Assert.All(run.output, line => Assert.StartsWith($"Severe {className}: {className} was created with {start}", line));
			Assert.All(run.output, line => Assert.EndsWith($" to download the {end}", line));
		}

		[Theory, MemberData(nameof(RuntimeClasses))]
		public void RuntimePresent_EachCallReachesTheProxyOfItsOwnXaml(string className)
		{
			AssertReachesRuntime(className, Run(className, "Subassembly.CivilRuntime.dll", "AeccDbMgd.dll"));
		}

		[Theory, MemberData(nameof(ProxyClasses))]
		public void ProxyClass_GeneratesItsProxyDllFromTheTemplateAndCallsThroughIt(string className, string xaml)
		{
			AssertReachesRuntime(className, Run(className, "Subassembly.CivilRuntime.dll", "ProxyDllTemplate.tpl"));
			Assert.True(File.Exists(Path.Combine(_subassemblies, xaml + "_Proxy.dll")));
		}

		[Theory, MemberData(nameof(RuntimeClasses))]
		public void RuntimeAbsent_EachCallRecordsTheSevereError(string className)
		{
			AssertSevereErrorOnEachCall(className, "Subassembly Composer, ", "enabler extension.", Run(className, "AeccDbMgd.dll"));
		}

		[Theory, MemberData(nameof(RuntimeClasses))]
		public void RuntimeOlderThanSubassembly_EachCallRecordsTheSevereError(string className)
		{
			using (var provider = new CSharpCodeProvider())
			{
				// The empty compiled assembly takes the runtime's file name in the host folder,
				// with only the version attribute below.
				var parameters = new CompilerParameters(new string[0], Path.Combine(_host, "Subassembly.CivilRuntime.dll"));
				var results = provider.CompileAssemblyFromSource(parameters, "[assembly: System.Reflection.AssemblyVersion(\"13.0.1360.0\")]");
				Assert.False(results.Errors.HasErrors);
			}
			AssertSevereErrorOnEachCall(className, "newer Subassembly Composer, ", "latest enabler extension.", Run(className, "AeccDbMgd.dll"));
		}

		[Fact]
		public void RuntimeAndAeccDbMgdAbsent_ExitsWithTheMissingFile()
		{
			// No extra host files are copied, so only Civil3D.exe is present.
			var run = Run("Curb_rectangular");
			Assert.Equal(1, run.exit);
			Assert.Equal("AeccDbMgd.dll is not found.", run.error);
		}

		[Theory, MemberData(nameof(ProxyClasses))]
		public void ProxyClass_KeepsItsProxyDllUntilTheTemplateIsNewer(string className, string xaml)
		{
			string template = Path.Combine(_host, "ProxyDllTemplate.tpl"), proxy = Path.Combine(_subassemblies, xaml + "_Proxy.dll");
			Run(className, "Subassembly.CivilRuntime.dll", "ProxyDllTemplate.tpl");
			// The template is set older than the proxy, so the next run without copying anything
			// must reuse the proxy and leave its timestamp unchanged.
			File.SetLastWriteTime(template, new DateTime(2020, 1, 1));
			File.SetLastWriteTime(proxy, new DateTime(2021, 1, 1));
			AssertReachesRuntime(className, Run(className));
			Assert.Equal(new DateTime(2021, 1, 1), File.GetLastWriteTime(proxy));

			// A template newer than the proxy must make the run rewrite the proxy, giving it a
			// fresh write time.
			File.SetLastWriteTime(template, new DateTime(2022, 1, 1));
			AssertReachesRuntime(className, Run(className));
			Assert.True(File.GetLastWriteTime(proxy) > new DateTime(2022, 1, 1));

			// With the template gone, the existing proxy must still be used.
			File.Delete(template);
			AssertReachesRuntime(className, Run(className));
		}
	}
}
