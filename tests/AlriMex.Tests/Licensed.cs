using AlriMex.UI;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriMex.Tests;

/// <summary>The licence gate, as the start runs it: tests of the program begin behind it, on the trial.</summary>
internal static class Licensed
{
    internal const string Store = @"Software\21ljsirn83bx876v5212m67l87";

    /// <summary>
    /// Empties the settings store and the attempt count, as on a first start; only in a registry of
    /// the tests' own (Mono keeps the user's under HOME, which the test command points at a
    /// temporary folder), never the user's.
    /// </summary>
    internal static void FirstStart()
    {
        Assert.True(Environment.GetFolderPath(Environment.SpecialFolder.Personal).StartsWith(Path.GetTempPath(), StringComparison.Ordinal),
            "Run the tests with HOME set to a temporary folder of their own.");
        Registry.CurrentUser.DeleteSubKeyTree(Store, false);
        typeof(frmLicence).Assembly.GetType("AlriMex.UI.License")!
            .GetField("licenceAttempts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, 0);
    }

    /// <summary>Passes the gate, starting the trial if no licence holds.</summary>
    internal static void Trial() =>
        Assert.True(frmLicence.Pass(() => ("tester@example.org", "", ""), message => Assert.Fail(message)));
}
