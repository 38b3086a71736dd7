/*
 * Exposes the assembly holding the shell's code, captured once per process.
 */
using System.Reflection;

namespace Server.Shell;

public static class MainAssembly
{
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
