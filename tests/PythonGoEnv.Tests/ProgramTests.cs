/*
 * Both tests run the built PythonGoEnv program as a child dotnet process with a controlled PATH
 * and pip index, then check its console output. The first test creates a venv and starts a stub
 * mirror on a free loopback port. It waits until the mirror answers, runs the program against it,
 * and checks that pip can then show setuptools and wheel. The second test runs the program with no
 * python on PATH, then calls its private FindDLL by reflection while capturing stdout, and
 * compares the printed Path changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace PythonGoEnv.Tests {
public class ProgramTests {

    [Fact]
    public async Task InstallJobInstallsPackageListFromMirror() {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var venv = Path.Combine(dir, "venv");
        Process.Start("python3.12", "-m venv " + venv).WaitForExit();
        // Binding port 0 lets the OS pick a free port; the listener is stopped so the mirror can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        var index = "http://127.0.0.1:" + port + "/simple";
        listener.Stop();
        var mirror = Process.Start(new ProcessStartInfo("bash") {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/mirror"), port },
        });
        try {
            using (var http = new HttpClient()) {
                // Polls up to 50 times with 200 ms pauses, about 10 seconds; if the mirror never
                // answers, the loop simply ends and the program still runs.
                for (int i = 0; i < 50; i++) {
                    try {
                        await http.GetStringAsync(index + "/");
                        break;
                    }
                    catch (HttpRequestException) {
                        await Task.Delay(200);
                    }
                }
            }
            // The venv bin folder goes first on PATH, so its python is found before any other.
            var output = RunProgram(Path.Combine(venv, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"), index);
            Assert.Contains("Python 版本检查成功", output);
            Assert.Contains("Looking in indexes: " + index, output);
            Assert.Contains("---程序运行完成---", output);
            // Exit code 0 from pip show means both packages are present in the venv.
            var show = Process.Start(Path.Combine(venv, "bin", "python"), "-m pip show setuptools wheel");
            show.WaitForExit();
            Assert.Equal(0, show.ExitCode);
        }
        finally {
            mirror.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PathRepairMovesPythonFoldersToUserPathAndOtherPythonsToItsEnd() {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string a = Path.Combine(dir, "A"), b = Path.Combine(dir, "B"), c = Path.Combine(dir, "C");
        foreach (var d in new[] { a, b, c })
            Directory.CreateDirectory(d);
        // A holds a python.exe, B a pip.exe, and C neither.
        File.WriteAllText(Path.Combine(a, "python.exe"), "not a Python Software Foundation 3.12 build");
        File.WriteAllText(Path.Combine(b, "pip.exe"), "");
        // No python on PATH: Main goes on to the Path repair.
        Assert.Contains("Python 版本检查失败", RunProgram(dir, ""));
        var findDll = Type.GetType("PythonGoEnv.Program, PythonGoEnv").GetMethod("FindDLL", BindingFlags.NonPublic | BindingFlags.Static);
        var stdout = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            // FindDLL is static, so no instance is passed; it takes the folder list and a scope
            // name.
            findDll.Invoke(null, new object[] { new[] { a, b, c }, "machine" });
            findDll.Invoke(null, new object[] { new[] { a, c }, "user" });
        }
        finally {
            Console.SetOut(stdout);
        }
        // The machine call sends A and B to user and keeps C at machine; the user call moves A
        // behind C.
        Assert.Equal(new[] {
            "set name: Path, value: ;" + a + " to: user",
            "set name: Path, value: ;" + b + " to: user",
            "set name: Path, value: " + c + " to: machine",
            "set name: Path, value: " + c + ";" + a + " to: user",
        }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Directory.Delete(dir, true);
    }

    static string RunProgram(string path, string index) {
        var start = new ProcessStartInfo("dotnet") {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "PythonGoEnv.dll") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // PATH is replaced, not extended; the empty config file and the removed PIP_FIND_LINKS
        // keep pip on the given index.
        start.Environment["PATH"] = path;
        start.Environment["PIP_INDEX_URL"] = index;
        start.Environment["PIP_CONFIG_FILE"] = "/dev/null";
        start.Environment.Remove("PIP_FIND_LINKS");
        var program = Process.Start(start);
        // Closing stdin gives the program end of input, so a console read cannot wait forever.
        program.StandardInput.Close();
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        var output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return output;
    }
}

}
