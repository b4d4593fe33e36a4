/*
 * Checks that the `python` command reports version 3.12 and, if so, installs pip requirements from
 * an embedded resource chosen by the interpreter's bitness. Otherwise it rewrites the machine and
 * user Path variables so that Python directories move out of the machine Path or lose priority in
 * the user Path, and asks for a restart. Main drives the flow. RunCMD launches the child
 * processes, FindDLL scans Path entries and SetEnv saves the changes. FindDLL runs on the machine
 * Path before the user Path, so entries moved from the machine Path are then checked as user
 * entries.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Diagnostics;

namespace PythonGoEnv {
class Program {

    static readonly string PYTHON_VERSION = "3.12";
    /// <summary>
    /// If PIP_INDEX_URL is set in the environment, its value replaces the default package index.
    /// </summary>
    static readonly string PIP_INDEX_URL = Environment.GetEnvironmentVariable("PIP_INDEX_URL") ?? "https://pypi.tuna.tsinghua.edu.cn/simple";

    static void Main() {
        string result = RunCMD("python", "-V", false);
        // An empty result means `python` could not be started or wrote no first line to standard
        // output.
        if (string.IsNullOrEmpty(result)) {
            FixEnv();
            // Waits for Enter so the console window stays open after the messages.
            Console.ReadLine();
            return;
        }
        Console.WriteLine("当前 Python 版本：" + result);
        if (result.StartsWith("Python " + PYTHON_VERSION)) {
            WriteColor("Python 版本检查成功", ConsoleColor.Green);
            Console.WriteLine("=================================");
            var bit = RunCMD("python", "-c \"import platform;bitness,_=platform.architecture();print(bitness)\"", false);
            // Example: a bitness of "64bit" becomes the resource name
            // "PythonGoEnv.requirements64.txt".
            var resName = "PythonGoEnv.requirements" + bit.Replace("bit", "") + ".txt";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (stream == null) {
                    WriteColor("当前位数未知 " + bit, ConsoleColor.Red);
                    return;
                }
                var cont = new StreamReader(stream).ReadToEnd();
                // Joins CRLF-separated lines with spaces so each requirement becomes its own pip
                // argument.
                cont = cont.Replace("\r\n", " ");
                Console.WriteLine("开始安装依赖");
                RunCMD("python", "-m pip install --upgrade pip -i " + PIP_INDEX_URL, true);
                RunCMD("python", "-m pip install " + cont + " -i " + PIP_INDEX_URL + " --no-cache-dir", true);
                WriteColor("---程序运行完成---", ConsoleColor.Green);
            }
        }
        else {
            FixEnv();
        }
        Console.ReadLine();
    }

    static void FixEnv() {
        WriteColor("Python 版本检查失败！！！需要安装 Python " + PYTHON_VERSION + " 版本", ConsoleColor.Red);
        Console.WriteLine("-> 准备尝试修复环境环境变量");
        Console.WriteLine("=================================");
        Console.WriteLine("开始检查环境变量");
        FindDLL(Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine).Split(';'), "machine");
        FindDLL(Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User).Split(';'), "user");
        WriteColor("检查环境变量完成", ConsoleColor.Green);
        Console.WriteLine("=================================");
        WriteColor("-> 请重新启动本程序", ConsoleColor.Green);
    }

    /// <summary>
    /// Restores Gray afterward, not whatever color was set before.
    /// </summary>
    static void WriteColor(string msg, ConsoleColor displayColor) {
        Console.ForegroundColor = displayColor;
        Console.WriteLine(msg);
        Console.ForegroundColor = ConsoleColor.Gray;
    }

    /// <summary>
    /// Returns the first line of standard output when the output is captured. Returns "" when
    /// showOutput is true or when the process cannot start.
    /// </summary>
    static string RunCMD(string process_name, string arg, bool showOutput) {
        var p = new Process();
        p.StartInfo.FileName = process_name;
        p.StartInfo.Arguments = arg;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.CreateNoWindow = false;
        // With showOutput the child writes straight to this console; without it, the output is
        // captured for the return value.
        p.StartInfo.RedirectStandardOutput = !showOutput;
        try {
            p.Start();
        }
        catch (System.ComponentModel.Win32Exception) {
            return "";
        }
        p.WaitForExit();
        return showOutput ? "" : p.StandardOutput.ReadLine();
    }

    static void FindDLL(string[] path, string target) {
        var paths = new ArrayList(path);
        // Loops over a copy, so removing items from `paths` does not break the enumeration.
        foreach (string p in new ArrayList(paths)) {
            string dll = null;
            foreach (string d in new string[] { "python.exe", "python.dll", "python3.dll" }) {
                string tmp = Path.Combine(p, d);
                if (File.Exists(tmp)) {
                    dll = tmp;
                    break;
                }
            }
            // This is re-read on each pass, so entries appended by earlier passes build up.
            string userPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
            if (dll != null) {
                if (target == "machine") {
                    paths.Remove(p);
                    SetEnv("Path", userPath + ";" + p, "user");
                }
                else if (target == "user") {
                    var dllFile = new FileInfo(dll);
                    var verInfo = FileVersionInfo.GetVersionInfo(dll);
                    // A user-Path entry is moved to the end, lowering its lookup priority, unless
                    // the file is 3.12 from that vendor in a folder whose parent is named
                    // "Python". For example, FileVersion "3.11.4" fails the check.
                    if (verInfo.FileVersion == null || !verInfo.FileVersion.StartsWith(PYTHON_VERSION)
                        || !verInfo.FileDescription.StartsWith("Python") || verInfo.CompanyName != "Python Software Foundation"
                        || dllFile.Directory.Parent.Name != "Python") {
                        paths.Remove(p);
                        paths.Add(p);
                        SetEnv("Path", string.Join(";", (string[])paths.ToArray(typeof(string))), "user");
                    }
                }
            } else if (target == "machine" && File.Exists(Path.Combine(p, "pip.exe"))) {
                paths.Remove(p);
                SetEnv("Path", userPath + ";" + p, "user");
            }
        }
        // The machine Path is rewritten only if entries were removed, because writing it needs
        // administrator rights.
        if (target == "machine" && paths.Count != path.Length)
            SetEnv("Path", string.Join(";", (string[])paths.ToArray(typeof(string))), target);
    }

    static void SetEnv(string name, string value, string target) {
        // On a machine write, any failure prints the run-as-administrator message and returns
        // before the log line.
        if (target.ToLower() == "machine") {
            try {
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Machine);
            }
            catch {
                WriteColor("请右键本程序并以管理员模式运行！", ConsoleColor.Red);
                return;
            }
        }
        else if (target.ToLower() == "user")
            Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
        Console.WriteLine("set name: " + name + ", value: " + value + " to: " + target);
    }
}

}
