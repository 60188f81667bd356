/*
 * Exercises BinTrace through xUnit, with each test working in a fresh temporary folder that
 * Dispose deletes. Tests record epochs with Start, Update and Stop and read the raw file back.
 * readIds walks a file as one version byte followed by epochs, each opening with an 8-byte header
 * of four shorts: sync 0x2440, a field left unchecked, the epoch id and the whole epoch length.
 * writeHeader builds that same header so the Isobus test can write a trace by hand. Conversion
 * tests set the invariant culture, since the expected CSV lines use '.' as decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

using Id = Mivatix.Dbg.BinTrace.EpochId;

namespace Mivatix.Dbg.Tests
{
  public class BinTraceTests : IDisposable
  {
    #region -- Private members --

    /// <summary>
    /// Sets the low eight bits of the category mask; the roll-over test counts its 392 bytes per
    /// update with this mask.
    /// </summary>
    private const int ALL = 0xFF;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and none sees
    /// another's traces.
    /// </summary>
    string dir = Path.Combine(Path.GetTempPath(), "bintrace_" + Guid.NewGuid().ToString("N"));

    #endregion

    #region -- Helpers --

    public void Dispose()
    {
      // Recursive, because tests leave subfolders and CSV files behind as well as the traces.
      if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    // The newest trace in the folder: names go as yyyyMMdd_HHmm.bin
    private string traceFile()
    {
      // Indexing the last element throws on an empty folder, so callers use this only after Start
      // has created a trace.
      string[] files = Directory.GetFiles(dir, "*.bin");
      Array.Sort(files);
      return files[files.Length - 1];
    }

    // The epoch ids of a trace in order, each epoch passed over by its LENGTH
    private static List<Id> readIds(string file)
    {
      List<Id> ids = new List<Id>();

      using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
      {
        Assert.Equal(8, reader.ReadByte());

        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
          Assert.Equal(0x2440, reader.ReadInt16());
          reader.ReadInt16();
          ids.Add((Id)reader.ReadInt16());
          // The length counts the 8 header bytes already read, so seeking length - 8 lands on the
          // next header; for an Ibs_Ctrl epoch of 28 that skips 20 bytes.
          reader.BaseStream.Seek(reader.ReadInt16() - 8, SeekOrigin.Current);
        }
      }

      return ids;
    }

    /// <summary>
    /// The length passed in must include these 8 bytes; the Ibs_Ctrl epoch below is 8 + 4 + 2 + 4 +
    /// 4 + 2 + 1 + 3 = 28.
    /// </summary>
    private static void writeHeader(BinaryWriter writer, Id id, short length)
    {
      writer.Write((short)0x2440);
      writer.Write((short)0);
      writer.Write((short)id);
      writer.Write(length);
    }

    #endregion

    #region -- Record and roll over --

    [Fact]
    public void Update_records_the_chosen_categories_at_the_rounded_interval()
    {
      BinTrace trace = new BinTrace();
      trace.Time.TOW = 500;
      trace.Update(); // before Start: nothing

      // AttitudeAux1, PosMain and CtrlOutAux1 show up below as the Attitude, VehPos and CtrlOutput
      // epochs after the base three.
      trace.Start(dir, 250, (int)(BinTrace.Category.AttitudeAux1 | BinTrace.Category.PosMain | BinTrace.Category.CtrlOutAux1));
      string file = traceFile();
      Assert.Matches(@"^\d{8}_\d{4}\.bin$", Path.GetFileName(file));

      // 250 is taken as 200: 200 and 400 are written, 100 and 350 are within the interval;
      // the end of the week and 0 after the weekly roll-over of TOW are written too
      foreach (int tow in new[] { 100, 200, 350, 400, 604799800, 0 })
      {
        trace.Time.TOW = tow;
        trace.Update();
      }

      trace.Stop();
      trace.Time.TOW = 1000;
      trace.Update(); // after Stop: nothing

      // Four updates are written (200, 400, 604799800 and 0), each as these six ids; 604799800 is
      // 200 short of 604,800,000, the milliseconds in a week.
      Id[] epoch = { Id.Time, Id.SysInfo, Id.GpsInfo, Id.Attitude, Id.VehPos, Id.CtrlOutput };
      Assert.Equal(epoch.Concat(epoch).Concat(epoch).Concat(epoch), readIds(file));

      // An interval below 100 is taken as 100, and no category gives the three base epochs only
      BinTrace fast = new BinTrace();
      // A subfolder the test never creates, so Start must create it; keeping it apart lets
      // GetFiles(...)[0] below find this trace alone.
      fast.Start(Path.Combine(dir, "fast"), 50, 0);
      foreach (int tow in new[] { 50, 100, 150 })
      {
        fast.Time.TOW = tow;
        fast.Update();
      }
      fast.Stop();

      // Only one set of ids is expected, so of 50, 100 and 150 only 100 yields epochs.
      Assert.Equal(new[] { Id.Time, Id.SysInfo, Id.GpsInfo }, readIds(Directory.GetFiles(Path.Combine(dir, "fast"))[0]));
    }

    [Fact]
    public void Update_rolls_over_to_a_new_file_at_the_maximum_size()
    {
      const int EPOCHS = 392; // bytes that one Update writes with every category

      BinTrace trace = new BinTrace();
      trace.Start(dir, 100, ALL);

      // 5103 updates reach 2,000,000 bytes; the 5104th starts a new file
      for (int i = 1; i <= 5200; i++)
      {
        // Steps of 100 match the interval, so every one of the 5200 updates writes its 392 bytes.
        trace.Time.TOW = 100 * i;
        trace.Update();
      }

      trace.Stop();

      string file = traceFile();
      // With the version byte, 5103 updates make 1 + 5103 × 392 = 2,000,377 bytes; the remaining
      // 5200 − 5103 = 97 updates fill the new file, giving 1 + 97 × 392 = 38,025.
      Assert.Equal(1 + 97 * EPOCHS, new FileInfo(file).Length);
      // A file opened by roll-over starts with the version byte just like the first one.
      Assert.Equal(8, File.ReadAllBytes(file)[0]);
    }

    [Fact]
    public void Start_deletes_traces_older_than_ten_days()
    {
      Directory.CreateDirectory(dir);
      // Empty files are enough, since only name, extension and creation time matter here.
      foreach (string name in new[] { "old.bin", "new.bin", "old.txt" }) File.WriteAllText(Path.Combine(dir, name), "");
      File.SetCreationTime(Path.Combine(dir, "old.bin"), DateTime.Now.AddDays(-11));
      File.SetCreationTime(Path.Combine(dir, "new.bin"), DateTime.Now.AddDays(-9));
      File.SetCreationTime(Path.Combine(dir, "old.txt"), DateTime.Now.AddDays(-11));

      BinTrace trace = new BinTrace();
      // Pruning happens in Start, so stopping at once still leaves its effect: only the .bin older
      // than ten days goes, while the nine-day .bin and the old .txt stay.
      trace.Start(dir, 100, 0);
      trace.Stop();

      Assert.False(File.Exists(Path.Combine(dir, "old.bin")));
      Assert.True(File.Exists(Path.Combine(dir, "new.bin")));
      Assert.True(File.Exists(Path.Combine(dir, "old.txt")));
    }

    #endregion

    #region -- Version --

    [Fact]
    public void CheckVersion_gives_the_first_byte_and_whether_it_is_8()
    {
      BinTrace trace = new BinTrace();
      trace.Start(dir, 100, 0);
      trace.Stop();

      int version = 0;
      Assert.True(trace.CheckVersion(traceFile(), ref version));
      Assert.Equal(8, version);

      string other = Path.Combine(dir, "other.bin");
      // Starts with 7 and then the low and high sync bytes, so only the version differs from a
      // real trace.
      File.WriteAllBytes(other, new byte[] { 7, 0x40, 0x24 });
      Assert.False(trace.CheckVersion(other, ref version));
      // The first byte is still reported through version even when CheckVersion returns false.
      Assert.Equal(7, version);
    }

    #endregion

    #region -- Conversion --

    [Fact]
    public void ConvertToAscii_writes_each_epoch_of_the_trace_after_its_TOW()
    {
      // Without this, a culture using ',' as decimal separator would break the expected lines.
      CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

      BinTrace trace = new BinTrace();
      trace.Start(dir, 100, ALL);

      // Set once before the updates, so both records carry the same values and differ only in
      // their TOW.
      trace.SysInfo.CPU = 11; trace.SysInfo.RAM = 22; trace.SysInfo.DISK = 33;
      trace.GpsInfo.PVTmode = 4; trace.GpsInfo.MeanCorrAge = 300; trace.GpsInfo.DiffCorrAge = 1.25f; trace.GpsInfo.PVTmodeAux = 2;

      trace.TractorAttitude.Speed = 1.5f; trace.TractorAttitude.Roll = 0.25f; trace.TractorAttitude.Pitch = -0.5f;
      trace.TractorAttitude.Yaw = 90; trace.TractorAttitude.GPSyaw = 45.5f; trace.TractorAttitude.GPSyawInvalid = true;
      trace.TractorAttitude.TowedYaw = 10; trace.TractorAttitude.Reverse = true;
      trace.TractorAttitude.FrontAngle = 1.125f; trace.TractorAttitude.RearAngle = -2;
      trace.ImplementAttitude.TowedYawInvalid = true;

      trace.TractorPos.NPx = 1; trace.TractorPos.NPy = 2; trace.TractorPos.NPz = 3;
      trace.TractorPos.DRPx = 4; trace.TractorPos.DRPy = 5; trace.TractorPos.DRPz = 6;
      trace.TractorPos.ANTx = 7; trace.TractorPos.ANTy = 8; trace.TractorPos.ANTz = 9;
      trace.RearImplementPos.ANTz = -1;

      trace.AnalogInputs.AI0 = 0.5f; trace.AnalogInputs.AI1 = 1.5f; trace.AnalogInputs.AI2 = 2.5f; trace.AnalogInputs.AI3 = 3.5f;
      trace.AnalogInputs.AI4 = 4.5f; trace.AnalogInputs.AI5 = 5.5f; trace.AnalogInputs.AI6 = 6.5f; trace.AnalogInputs.AI7 = 7.5f;

      trace.ProcInfo.Gps = 1; trace.ProcInfo.Veh = 2; trace.ProcInfo.Fld = 3; trace.ProcInfo.Reg = 4; trace.ProcInfo.Nav = 5;
      trace.ProcInfo.Ibs = 6; trace.ProcInfo.Vra = 7; trace.ProcInfo.Gfx = 8; trace.ProcInfo.Diag = 9;
      trace.ProcInfo.HeightMap = 10; trace.ProcInfo.Total = 11;

      trace.MainCtrlOut.Current = 1.5f; trace.MainCtrlOut.Desired = 2.5f; trace.MainCtrlOut.InputError = -1;
      trace.MainCtrlOut.SteeringFlag = 3; trace.MainCtrlOut.Engaged = true; trace.MainCtrlOut.ValveOutput1 = 0.25f;
      trace.MainCtrlOut.ValveOutput2 = 0.75f; trace.MainCtrlOut.ControlOutput = -0.5f;
      trace.MainCtrlOut.LateralError = 0.125f; trace.MainCtrlOut.HeadingError = 4;
      trace.Aux1CtrlOut.ControlOutput = 7;

      foreach (int tow in new[] { 100, 200 })
      {
        trace.Time.TOW = tow;
        trace.Update();
      }

      trace.Stop();

      string file = traceFile();
      // Maps each epoch id to its CSV suffix, its header and the lines expected per update without
      // their leading TOW.
      Dictionary<Id, (string, string, string[])> expected = new Dictionary<Id, (string, string, string[])>
      {
        [Id.SysInfo] = ("_sys", BinTrace.SysInfoEpoch_t.CSV_HEADER, new[] { "11;22;33" }),
        [Id.GpsInfo] = ("_gps", BinTrace.GpsInfoEpoch_t.CSV_HEADER, new[] { "4;300;1.25;2" }),
        [Id.Attitude] = ("_att", BinTrace.AttitudeEpoch_t.CSV_HEADER, new[] {
          "0;1.500;0.250;-0.500;90.000;45.500;True;10.000;False;True;1.125;-2.000",
          "1;0.000;0.000;0.000;0.000;0.000;False;0.000;True;False;0.000;0.000" }),
        [Id.VehPos] = ("_pos", BinTrace.VehPosEpoch_t.CSV_HEADER, new[] {
          "0;1.000;2.000;3.000;4.000;5.000;6.000;7.000;8.000;9.000",
          "1;0.000;0.000;0.000;0.000;0.000;0.000;0.000;0.000;-1.000" }),
        [Id.AnalogIn] = ("_ai", BinTrace.AnalogInEpoch_t.CSV_HEADER, new[] {
          "0.5000;1.5000;2.5000;3.5000;4.5000;5.5000;6.5000;7.5000" }),
        [Id.ProcInfo] = ("_proc", BinTrace.ProcInfoEpoch_t.CSV_HEADER, new[] { "1;2;3;4;5;6;7;8;9;10;11" }),
        [Id.CtrlOutput] = ("_ctrl", BinTrace.ControlOutputEpoch_t.CSV_HEADER, new[] {
          "0;1.500;2.500;-1.000;3;True;0.250;0.750;-0.500;0.125;4.000",
          "1;0.000;0.000;0.000;0;False;0.000;0.000;7.000;0.000;0.000" }),
      };

      foreach (KeyValuePair<Id, (string suffix, string header, string[] lines)> e in expected)
      {
        trace.ConvertToAscii(file, e.Key);

        // Prefixes TOW to every line and orders them by update: both 100 lines come before both
        // 200 lines.
        IEnumerable<string> lines = new[] { 100, 200 }.SelectMany(tow => e.Value.lines.Select(l => tow + ";" + l));
        Assert.Equal(new[] { e.Value.header }.Concat(lines),
                     File.ReadAllLines(Path.ChangeExtension(file, null) + e.Value.suffix + ".csv"));
      }

      // The date and time columns are not set by the test, so only their shape is matched.
      trace.ConvertToAscii(file, Id.Time);
      string[] time = File.ReadAllLines(Path.ChangeExtension(file, null) + "_dtm.csv");
      Assert.Equal(3, time.Length);
      Assert.Equal(BinTrace.TimeEpoch_t.CSV_HEADER, time[0]);
      Assert.Matches(@"^100;\d\d-\d\d-\d{4};\d\d:\d\d:\d\d\.\d$", time[1]);
      Assert.Matches(@"^200;\d\d-\d\d-\d{4};\d\d:\d\d:\d\d\.\d$", time[2]);
    }

    [Fact]
    public void ConvertToAscii_writes_the_Isobus_epochs_and_passes_over_what_is_no_epoch()
    {
      CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
      Directory.CreateDirectory(dir);
      string file = Path.Combine(dir, "ibs.bin");

      // The hand-written trace has the version byte and then Isobus epochs whose lengths
      // writeHeader records.
      using (BinaryWriter w = new BinaryWriter(File.Create(file)))
      {
        w.Write((byte)8);

        writeHeader(w, Id.Ibs_PvtLLA, 64);
        w.Write(1000u); w.Write((ushort)2100); w.Write((byte)0); w.Write((byte)4);
        w.Write(52.5); w.Write(5.25); w.Write(12.5);
        w.Write(0.5f); w.Write(-0.25f); w.Write(0.125f);
        // Math.PI / 2 is expected as 90.000 below, while the 180 before it stays 180.000.
        w.Write(180f); w.Write((float)(Math.PI / 2)); w.Write(2.5f);

        // Opens with the low sync byte 0x40 but continues with 0x11 instead of 0x24; the converter
        // has to move past these bytes and still find the Ibs_PvtXYZ header.
        w.Write(new byte[] { 0x40, 0x11, 0x24, 0x00 }); // no epoch

        writeHeader(w, Id.Ibs_PvtXYZ, 48);
        w.Write(1001u); w.Write((ushort)2100); w.Write((byte)1); w.Write((byte)2);
        w.Write(4000000.125); w.Write(300000.5); w.Write(5000000.75);
        w.Write((float)Math.PI); w.Write(3.5f);

        writeHeader(w, Id.Ibs_Nav, 62);
        w.Write(1002u); w.Write((ushort)2100);
        // Integers that come out as thousandths: 12345 becomes 12.345 and -7 becomes -0.007; the
        // final -π/4 float becomes -45.000.
        foreach (int mm in new[] { 1500, -2500, 3000, 12345, 4, -7, 1, 2, 3, 250, 500 }) w.Write(mm);
        w.Write((float)(-Math.PI / 4));

        writeHeader(w, Id.Ibs_Swath, 52);
        w.Write(1003u); w.Write((ushort)2100);
        foreach (int mm in new[] { 1000, 2000, 3000, -4000, -5000, -6000, 7, 8, 9 }) w.Write(mm);
        // Written unscaled: 17 appears as 17.
        w.Write((ushort)17);

        writeHeader(w, Id.Ibs_Ctrl, 28);
        w.Write(1004u); w.Write((ushort)2100); w.Write(1.25f); w.Write(-0.5f); w.Write((ushort)300); w.Write((byte)1);
        // Three zero bytes bring the epoch to its stated length of 28.
        w.Write(new byte[3]);

        writeHeader(w, Id.Ibs_Ctrl, 28);
        // The header claims 28 bytes but only 4 follow; one Ibs_Ctrl line is expected, so this
        // record yields nothing and conversion still finishes.
        w.Write(1005u); // cut short by the end of the file
      }

      // Never started, since ConvertToAscii only reads the given file.
      BinTrace trace = new BinTrace();
      Dictionary<Id, (string, string)> expected = new Dictionary<Id, (string, string)>
      {
        [Id.Ibs_PvtLLA] = ("_IBS_LLA", "1000;2100;0;4;52.50000000;5.25000000;12.50000000;0.500;-0.250;0.125;180.000;90.000;2.500"),
        [Id.Ibs_PvtXYZ] = ("_IBS_XYZ", "1001;2100;1;2;4000000.125;300000.500;5000000.750;180.000;3.500"),
        [Id.Ibs_Nav] = ("_IBS_Nav", "1002;2100;1.500;-2.500;3.000;12.345;0.004;-0.007;0.001;0.002;0.003;0.250;0.500;-45.000"),
        [Id.Ibs_Swath] = ("_IBS_Swath", "1003;2100;1.000;2.000;3.000;-4.000;-5.000;-6.000;0.007;0.008;0.009;17"),
        [Id.Ibs_Ctrl] = ("_IBS_Ctrl", "1004;2100;1.25;-0.50;300;1"),
      };

      foreach (KeyValuePair<Id, (string suffix, string line)> e in expected)
      {
        trace.ConvertToAscii(file, e.Key);

        // Each output file lands next to the input and is named from its base name plus the
        // suffix.
        string[] lines = File.ReadAllLines(Path.Combine(dir, "ibs" + e.Value.suffix + ".csv"));
        // Header plus exactly one line: the unknown bytes and the cut-off record add nothing.
        Assert.Equal(2, lines.Length);
        // The second column holds the ushort written right after TOW, 2100 in every epoch here.
        Assert.StartsWith("TOW;WNc;", lines[0]);
        Assert.Equal(e.Value.line, lines[1]);
      }
    }

    #endregion
  }
}
