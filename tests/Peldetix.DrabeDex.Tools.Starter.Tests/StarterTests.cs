/*
 * Runs the built starter as a separate dotnet process from the test output folder, capturing
 * standard output and the exit code. Temporary files and folders are removed in finally blocks.
 */
using System.Diagnostics;
using Xunit;

namespace Peldetix.DrabeDex.Tools.Starter.Tests;

public class StarterTests
{
   private static (int ExitCode, string Output) RunStarter(string arguments)
   {
      var starter = Path.Combine(AppContext.BaseDirectory, "Peldetix.DrabeDex.Tools.Starter.dll");
      // TrimEnd drops the trailing space when arguments is empty. Standard error is not
      // redirected.
      var startInfo = new ProcessStartInfo("dotnet", $"\"{starter}\" {arguments}".TrimEnd()) {
         RedirectStandardOutput = true,
         UseShellExecute = false
      };
      using var process = Process.Start(startInfo)!;
      // Reading standard output to its end before WaitForExit keeps a full pipe from blocking the
      // child.
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return (process.ExitCode, output);
   }

   [Fact]
   public void TypePrintsTheFile()
   {
      var file = Path.Combine(Path.GetTempPath(), $"starter-{Guid.NewGuid():N}.txt");
      File.WriteAllText(file, "line one\nline two\n");
      try {
         var (exitCode, output) = RunStarter($"type {file}");
         Assert.Equal(0, exitCode);
         Assert.Equal("line one\nline two\n", output);
      }
      finally {
         File.Delete(file);
      }
   }

   [Fact]
   public void QuotedFileNamesWithSpacesArePassedOn()
   {
      // The server quotes file names (e.g. "drabedex-logs_… (2).zip") before handing them to the starter.
      var dir = Path.Combine(Path.GetTempPath(), $"starter {Guid.NewGuid():N}");
      Directory.CreateDirectory(dir);
      try {
         var file = Path.Combine(dir, "notes (2).txt");
         File.WriteAllText(file, "quoted");
         // The escaped \" puts literal quote characters into the arguments, so the starter
         // receives the name quoted, with spaces inside both the folder and the file name.
         Assert.Equal((0, "quoted"), RunStarter($"type \\\"{file}\\\""));

         // collect-logs goes through bash to the device's script (stubs/device-os/install.sh installs it).
         var zip = Path.Combine(dir, "logs (2).zip");
         // collect-logs must exit 0 and leave the zip at the quoted path.
         Assert.Equal(0, RunStarter($"collect-logs \\\"{zip}\\\"").ExitCode);
         Assert.True(File.Exists(zip));
      }
      finally {
         Directory.Delete(dir, true);
      }
   }

   [Fact]
   public void UnknownCommandIsRefused()
   {
      var (exitCode, output) = RunStarter("frobnicate now");
      // An unknown command exits with 2 and names only its first word.
      Assert.Equal(2, exitCode);
      Assert.Contains("ERROR: Unknown command 'frobnicate'", output);
   }

   [Fact]
   public void MissingArgumentsAreReported()
   {
      var (exitCode, output) = RunStarter("");
      // No arguments at all exits with 1.
      Assert.Equal(1, exitCode);
      Assert.Contains("Arguments are missing", output);
   }
}
