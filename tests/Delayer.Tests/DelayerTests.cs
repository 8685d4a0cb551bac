/*
 * Tests the delay tool end to end by launching Delayer.dll through dotnet and checking its exit
 * code and captured standard output. Script writes a throwaway shell script into a new temporary
 * directory, optionally with execute permission, and each test passes its path as the program to
 * run.
 */
namespace Selsatia.Control.Tools.Tests
{
  using System.Diagnostics;
  using System.IO;
  using Xunit;

  /**
    Runs the built Delayer through dotnet, as a user does, and reads its report and exit code.
   */
  [System.Runtime.Versioning.UnsupportedOSPlatform( "windows" )]
  public class DelayerTests
  {
    private const string Usage = "Usage:\nDelayer period program [parameter ...]\n";

    private static (int, string) Delayer( string[] args )
    {
      ProcessStartInfo start = new ProcessStartInfo( "dotnet" ) { RedirectStandardOutput = true, };
      start.ArgumentList.Add( Path.Combine( System.AppContext.BaseDirectory, "Delayer.dll" ) );
      foreach( string arg in args )
      {
        start.ArgumentList.Add( arg );
      }

      using Process delayer = Process.Start( start );
      // Reading all output before WaitForExit keeps the child from blocking on a full output pipe.
      string output = delayer.StandardOutput.ReadToEnd();
      delayer.WaitForExit();
      return ( delayer.ExitCode, output );
    }
    private static string Script( string body, bool executable = true )
    {
      string script = Path.Combine( Directory.CreateTempSubdirectory().FullName, "job.sh" );
      File.WriteAllText( script, "#!/bin/sh\n" + body + "\n" );
      if( executable )
      {
        // Owner read, write and execute only; the non-executable variant gives an existing file
        // that cannot be run.
        File.SetUnixFileMode( script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute );
      }

      return script;
    }

    [Fact]
    public void RunsProgramAfterPeriod()
    {
      string script = Script( "echo \"[$1] [$2] $(pwd)\"" );
      (int exitCode, string output) = Delayer( new[] { "100", script, "hello world", "two" } );
      Assert.Equal( 0, exitCode );
      // The report shows the quoted path and exit code, then the script's echo: "hello world"
      // stays one parameter and the working directory equals the script's folder.
      Assert.Contains( $"\"{script}\" ExitCode [0]\n[hello world] [two] {Path.GetDirectoryName( script )}\n", output );
    }

    [Fact]
    public void ReportsFailingProgram()
    {
      (int exitCode, string output) = Delayer( new[] { "1", Script( "echo to output; sleep 11; echo to error >&2; exit 3" ) } );
      Assert.Equal( 3, exitCode );
      // Only the script's error stream text follows the exit code; the next assertion checks its
      // standard output text is absent.
      Assert.Contains( "ExitCode [3]\nto error\n", output );
      Assert.DoesNotContain( "to output", output );
    }

    /// <summary>
    /// Cases: no arguments gives 0 with usage, a non-numeric or zero period 1, a missing program 2,
    /// a non-executable script 255.
    /// </summary>
    [Theory]
    [InlineData( 0, Usage )]
    [InlineData( 1, Usage, "abc", "job.sh" )]
    [InlineData( 1, Usage, "0", "job.sh" )]
    [InlineData( 2, "Program [/no/such/job.sh] not found!.\n", "1", "/no/such/job.sh" )]
    [InlineData( 255, "Selsatia.Control.Tools.Program.Run failure:\n", "1", "job.sh" )]
    public void RefusesBadCommandLine( int expected, string message, params string[] args )
    {
      if( args.Length > 1 && args[ 1 ] == "job.sh" )
      {
        args[ 1 ] = Script( "exit 0", false );
      }

      (int exitCode, string output) = Delayer( args );
      Assert.Equal( expected, exitCode );
      Assert.Contains( message, output );
    }
  }
}
