/*
 * Runs a short demonstration of BinTrace on the folder given as the only argument. It records five
 * updates with every category enabled, reads back the newest .bin file's version and converts each
 * epoch type listed in EPOCHS to CSV. It then prints the CSV files that share the trace's name.
 */
using System;
using System.IO;

namespace Mivatix.Dbg.Example
{
  public class Program
  {
    #region -- Private static definitions --

    /// <summary>
    /// Epoch ids handed one at a time to ConvertToAscii; each call produces its own CSV next to the
    /// trace, which the final listing picks up.
    /// </summary>
    private static readonly BinTrace.EpochId[] EPOCHS =
    {
      BinTrace.EpochId.Time, BinTrace.EpochId.SysInfo, BinTrace.EpochId.GpsInfo, BinTrace.EpochId.Attitude,
      BinTrace.EpochId.VehPos, BinTrace.EpochId.AnalogIn, BinTrace.EpochId.ProcInfo, BinTrace.EpochId.CtrlOutput,
    };

    #endregion

    #region -- Main --

    public static int Main(string[] args)
    {
      if (args.Length != 1)
      {
        Console.WriteLine("Usage: dotnet run --project example -- <folder>");
        return 1;
      }

      string folder = args[0];
      int categories = 0;
      // ORs every Category value into one mask so that Start records all of them, whatever values
      // the enum holds.
      foreach (BinTrace.Category category in Enum.GetValues(typeof(BinTrace.Category))) categories |= (int)category;

      BinTrace trace = new BinTrace();
      trace.Start(folder, 100, categories);

      // TOW goes 100, 200, up to 500, so each update lands a full interval of 100 after the
      // previous one and is written.
      for (int step = 1; step <= 5; step++)
      {
        trace.Time.TOW = 100 * step;
        trace.SysInfo.CPU = (byte)(10 * step);
        trace.GpsInfo.PVTmode = 4;
        trace.GpsInfo.DiffCorrAge = 0.5f * step;
        trace.TractorAttitude.Speed = 2.5f + step;
        trace.ImplementAttitude.Yaw = 0.1f * step;
        trace.TractorPos.NPx = 10.0f * step;
        trace.RearImplementPos.NPy = -10.0f * step;
        trace.AnalogInputs.AI0 = 0.25f * step;
        trace.ProcInfo.Total = (ushort)(100 + step);
        trace.MainCtrlOut.Engaged = true;
        trace.MainCtrlOut.LateralError = 0.01f * step;
        trace.Aux1CtrlOut.ControlOutput = -0.2f * step;
        trace.Update();
      }

      trace.Stop();

      // Names go as yyyyMMdd_HHmm.bin, so the last one is this trace
      string[] files = Directory.GetFiles(folder, "*.bin");
      Array.Sort(files);
      string file = files[files.Length - 1];

      int version = 0;
      // CheckVersion fills version through the ref argument from the file; valid reports whether
      // that value is the one it accepts.
      bool valid = trace.CheckVersion(file, ref version);
      Console.WriteLine("{0}: version {1}, {2}", file, version, valid ? "valid" : "invalid");

      foreach (BinTrace.EpochId id in EPOCHS) trace.ConvertToAscii(file, id);

      // The converted files are named after the trace file plus an underscore suffix, so this
      // pattern finds only this trace's CSVs.
      foreach (string csv in Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(file) + "_*.csv"))
        Console.WriteLine(csv);

      return 0;
    }

    #endregion
  }
}
