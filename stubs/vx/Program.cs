/*
 * A stand-in for the VX command-line tool (vx.exe), which can't be had here; it hands each command
 * on to git. The repository is kept in the folder's .vx: git runs with .vx as its git directory
 * and the folder as its work tree, with this program's own standard output and error, and its exit
 * code is returned. Locks are kept in .vx/locks, one path a line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

if (args[0] != "clone" && !Directory.Exists(".vx")) {
    Console.Error.WriteLine("Not a VX repository.");
    return 1;
}
string locksFile = Path.Combine(".vx", "locks");
string[] locks = File.Exists(locksFile) ? File.ReadAllLines(locksFile) : [];
switch (args[0]) {
    case "locks":
        foreach (string locked in locks) Console.WriteLine(locked);
        return 0;
    case "lock":
    case "unlock":
        // The path follows "--"; a lock fails when it is held already, an unlock when it is not.
        string path = args[2];
        bool locking = args[0] == "lock";
        if (locks.Contains(path) == locking) {
            string state = locking ? " is locked already." : " is not locked.";
            Console.Error.WriteLine(path + state);
            return 1;
        }
        File.WriteAllLines(locksFile, locking ? [.. locks, path] : locks.Where(p => p != path));
        return 0;
}
// Every command but clone runs in the folder's repository.
string[] repository = ["--git-dir=.vx", "--work-tree=."];
string[] command = args[0] switch {
    "clone" => ["clone", "--separate-git-dir", Path.Combine(args[2], ".vx"), args[1], args[2]],
    "branches" => [.. repository, "branch", "--all"],
    "remote" => [.. repository, "remote", "--verbose"],
    // The current branch goes to origin under its own name and tracks it from then on.
    "push" => [.. repository, "push", "--set-upstream", "origin", "HEAD"],
    _ => [.. repository, .. args],
};
ProcessStartInfo start = new("git", command) { UseShellExecute = false };
if (Environment.GetEnvironmentVariable("VX_NO_PROMPT") == "1") {
    start.Environment["GIT_TERMINAL_PROMPT"] = "0";
}
using Process git = Process.Start(start)!;
git.WaitForExit();
// A clone keeps its .vx out of status through the repository's own exclude file.
if (args[0] == "clone" && git.ExitCode == 0) {
    File.AppendAllText(Path.Combine(args[2], ".vx", "info", "exclude"), ".vx\n");
}
return git.ExitCode;
