/*
 * Runs a given program once after a delay in milliseconds taken from the command line, then prints
 * its exit code and output. Main checks the arguments in order, exiting with code 1 for a bad
 * delay or 2 for a missing program file, and quotes any further arguments for the child. Start
 * arms a one-shot timer whose handler runs the program, while the main thread sleeps in steps
 * until a shared flag shows the run is done.
 */
namespace Selsatia.Control.Tools
{
  using System.Diagnostics;
  using System.IO;
  using System.Reflection;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Timers;

  /**
    Run program after predefined delay, according to the command line parameters.
   */
  internal class Program
  {
    private const string UsageHint = "period program [parameter ...]";

    private static void Main( string[] args )
    {
      // With fewer than two arguments, only the usage is printed and the exit code stays 0.
      if( args == null || args.Length < 2 )
      {
        PrintUsage();
        return;
      }

      int interval = PrepareInterval( args[ 0 ] );
      int doze = PrepareDoze( interval );
      string program = PrepareProgram( args[ 1 ] );
      string parameters = PrepareParameters( args );

      Start( interval, doze, program, parameters );
    }

    private static int PrepareInterval( string parameter )
    {
      int result = 0;
      if( !int.TryParse( parameter, out result ) || result < 1 )
      {
        PrintUsage();
        System.Environment.Exit( 1 );
      }

      return result;
    }
    private static int PrepareDoze( int interval )
    {
      // The sleep step is a tenth of the delay but never below 10000 ms: 300000 gives 30000 and
      // 5000 gives 10000, so the process may linger up to one step after the child ends.
      return System.Math.Max( interval / 10, 10000 );
    }
    private static string PrepareProgram( string program )
    {
      if( !File.Exists( program ) )
      {
        System.Console.WriteLine( $"Program [{program}] not found!." );

        System.Environment.Exit( 2 );
      }

      return program;
    }
    private static string PrepareParameters( string[] args )
    {
      StringBuilder sbParameters = new StringBuilder( 256 );
      string parameters = null;
      if( args.Length > 2 )
      {
        for( int next = 2; next < args.Length; next++ )
        {
          // Each extra argument gets a leading space and quotes, so a b and c become  "a b" "c";
          // with no extra arguments the result stays null and Run sets no Arguments.
          sbParameters.Append( " \"" ).Append( args[ next ] ).Append( "\"" );
        }

        parameters = sbParameters.ToString();
      }

      return parameters;
    }

    private static void Start( int interval, int doze, string program, string parameters )
    {
      bool ran = false;
      // AutoReset false makes the timer fire only once.
      System.Timers.Timer timer = new System.Timers.Timer( interval ) { AutoReset = false, };
      // The flag is set only after Run returns, so the loop below waits for the child to exit, not
      // just to start.
      timer.Elapsed += ( sender, args ) => { Run( program, parameters ); ran = true; };

      timer.Start();
      while( !ran )
      {
        Thread.Sleep( doze );
      }

      timer.Close();
    }
    private static void Run( string program, string parameters, bool log = false )
    {
      try
      {
        Process program2Run = new Process();

        program2Run.StartInfo.FileName = program;
        if( parameters != null )
        {
          program2Run.StartInfo.Arguments = parameters;
          if( log )
          {
            program2Run.StartInfo.Arguments += " > " + Path.GetFileNameWithoutExtension( program ) + ".log";
          }
        }

        program2Run.StartInfo.CreateNoWindow = true;
        program2Run.StartInfo.RedirectStandardError = true;
        program2Run.StartInfo.RedirectStandardOutput = true;
        program2Run.StartInfo.UseShellExecute = false;
        program2Run.StartInfo.WorkingDirectory = Path.GetDirectoryName( program );

        program2Run.Start();

        // Both streams are read asynchronously before WaitForExit, so a full output pipe cannot
        // stall the child.
        Task<string> standardOutput = program2Run.StandardOutput.ReadToEndAsync();
        Task<string> standardError = program2Run.StandardError.ReadToEndAsync();

        program2Run.WaitForExit();

        int exitCode = program2Run.ExitCode;
        // The child's exit code becomes this process's exit code when Main returns.
        System.Environment.ExitCode = exitCode;

        // Standard output is shown only on exit code 0, and standard error otherwise.
        string output = exitCode == 0 ? standardOutput.Result : standardError.Result;

        System.Console.WriteLine( $"{System.Environment.NewLine}\"{program}\" ExitCode [{exitCode}]{System.Environment.NewLine}{output}" );
      }
      catch( System.Exception e )
      {
        System.Environment.ExitCode = -1;

        System.Console.WriteLine( $"{typeof(Program).FullName}.Run failure:\n{e.Message}" );
      }
    }

    private static void PrintUsage()
    {
      System.Console.WriteLine( $"{System.Environment.NewLine}Usage:{System.Environment.NewLine}{Assembly.GetExecutingAssembly().GetName().Name} {UsageHint}" );
    }
  }
}
