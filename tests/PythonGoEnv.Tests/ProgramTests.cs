using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PythonGoEnv.Tests {
public class ProgramTests {

    [Fact]
    public void PathRepairMovesPythonFoldersToUserPathAndOtherPythonsToItsEnd() {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string a = Path.Combine(dir, "A"), b = Path.Combine(dir, "B"), c = Path.Combine(dir, "C");
        foreach (var d in new[] { a, b, c })
            Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(a, "python.exe"), "not a Python Software Foundation 3.12 build");
        File.WriteAllText(Path.Combine(b, "pip.exe"), "");
        var findDll = Type.GetType("PythonGoEnv.Program, PythonGoEnv").GetMethod("FindDLL", BindingFlags.NonPublic | BindingFlags.Static);
        var stdout = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            findDll.Invoke(null, new object[] { new[] { a, b, c }, "machine" });
            findDll.Invoke(null, new object[] { new[] { a, c }, "user" });
        }
        finally {
            Console.SetOut(stdout);
        }
        Assert.Equal(new[] {
            "set name: Path, value: ;" + a + " to: user",
            "set name: Path, value: ;" + b + " to: user",
            "set name: Path, value: " + c + " to: machine",
            "set name: Path, value: " + c + ";" + a + " to: user",
        }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Directory.Delete(dir, true);
    }
}

}
