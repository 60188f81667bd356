/*
 * Records vehicle, attitude, control and system values as a compact binary trace, and turns such
 * traces back into semicolon-separated CSV files. Callers fill the public epoch structs, call
 * Start to open a timestamped .bin file, then call Update repeatedly; each Update writes one batch
 * of records once the Time epoch's TOW has moved on by the chosen interval, and Stop closes the
 * file. Every record starts with an 8-byte header of sync, CRC, id and length shorts, followed by
 * its payload in a fixed order. ConvertToAscii scans a file byte by byte for the sync word and
 * writes the records of one id to a CSV file.
 */
using System;
using System.Text;
using System.IO;

namespace Mivatix.Dbg
{
  /// <summary>
  /// Holds the current value of each epoch to log, the open writer and the filters chosen in Start;
  /// nothing is written until Start has run.
  /// </summary>
  public class BinTrace
  {
    #region -- Public static definitions --

    /// <summary>
    /// Bit flags combined into the messageCategories argument of Start, one bit per optional record
    /// group; for example 0x05 enables AttitudeMain and PosMain. Time, SysInfo and GpsInfo records
    /// are written by Update regardless of these bits.
    /// </summary>
    public enum Category
    {
      AttitudeMain = 1,
      AttitudeAux1 = 1 << 1,
      PosMain = 1 << 2,
      PosAux1 = 1 << 3,
      CtrlOutMain = 1 << 4,
      CtrlOutAux1 = 1 << 5,
      AnalogIn = 1 << 6,
      ProcInfo = 1 << 7,
    }

    /// <summary>
    /// Record ids written as the third short of each header and matched by ConvertToAscii. The Ibs_
    /// ids are only decoded here, by the readIbs* methods; no struct in this class writes them.
    /// </summary>
    public enum EpochId : short
    {
      // Encapsulated Ascii of IbusPvtLLA_t
      Ibs_PvtLLA = 0x12C0,
      // Encapsulated Ascii of IbusPvtXYZ_t
      Ibs_PvtXYZ = 0x12C1,
      // Encapsulated Ascii of IbusNav_t
      Ibs_Nav = 0x12C2,
      // Encapsulated Ascii of IbusSwath_t
      Ibs_Swath = 0x12C3,
      // Encapsulated Ascii of IbusCtrl_t
      Ibs_Ctrl = 0x12C4,

      Time = 0x16A8,
      SysInfo = 0x16A9,
      GpsInfo = 0x16AA,
      ProcInfo = 0x16AB,

      VehPos = 0x16FF,
      Attitude = 0x1702,
      AnalogIn = 0x1703,
      CtrlOutput = 0x1704,
    }

    #endregion

    #region -- Tag definitions --

    /// <summary>
    /// Time record: the TOW that Update paces on, plus the wall-clock time at the moment of
    /// writing. During conversion it is the only record that sets the TOW placed in front of the
    /// later non-Ibs lines.
    /// </summary>
    public struct TimeEpoch_t
    {
      public const string CSV_HEADER = "TOW;Date;Time";

      private const short ID = (short)EpochId.Time;
      /// <summary>
      /// Written as zero; ConvertToAscii reads past it without checking it.
      /// </summary>
      private const short CRC = 0x0;
      /// <summary>
      /// LENGTH counts the header too: 8 header bytes + 4 (TOW) + 8 (DateTime) = 20, and Write
      /// returns it so Update can total the bytes in the file.
      /// </summary>
      private const short LENGTH = 20;

      /// <summary>
      /// Update compares this value against prevUpdate, so the caller must set it before each
      /// Update.
      /// </summary>
      public int TOW;


      /// <summary>
      /// BinaryWriter always writes little-endian, so SYNC 0x2440 lands in the file as the bytes
      /// 0x40 then 0x24, which is the pair the converter looks for.
      /// </summary>
      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(TOW);
        // The date comes from DateTime.Now when the record is written, not from a field, so it
        // shows when Update ran.
        writer.Write(DateTime.Now.ToBinary());

        return LENGTH;
      }

      /// <summary>
      /// Reads the 12 payload bytes after the header and hands TOW back through the ref argument,
      /// so the converter can put it in front of later records. The time column keeps only tenths
      /// of a second, e.g. 14:03:27.8.
      /// </summary>
      public static string Read(ref BinaryReader reader, ref int TOW)
      {
        string line = "";

        TOW = reader.ReadInt32();
        line += TOW.ToString();

        DateTime dt = DateTime.FromBinary(reader.ReadInt64());
        line += ";" + dt.ToString("dd-MM-yyyy");
        line += ";" + dt.ToString("HH:mm:ss.f");

        return line;
      }
    }

    /// <summary>
    /// System load record. Its payload has no TOW, so the CSV TOW column comes from the most recent
    /// Time record in the file.
    /// </summary>
    public struct SysInfoEpoch_t
    {
      public const string CSV_HEADER = "TOW;Cpu;Ram;Disk";
      private const short ID = (short)EpochId.SysInfo;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 header bytes + three value bytes + one PADDING byte = 12.
      /// </summary>
      private const short LENGTH = 12;

      public int TOW;
      public byte CPU;
      public byte RAM;
      public byte DISK;
      

      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(CPU);
        writer.Write(RAM);
        writer.Write(DISK);
        // The padding byte makes the record match LENGTH. Read does not consume it, and the
        // converter's byte scan steps over it.
        writer.Write(PADDING);

        return LENGTH;
      }

      /// <summary>
      /// Consumes only the three value bytes, in the CSV_HEADER order Cpu, Ram, Disk.
      /// </summary>
      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2};{3}",
                             TOW,
                             reader.ReadByte(),
                             reader.ReadByte(),
                             reader.ReadByte());
      }
    }

    /// <summary>
    /// Process info record of eleven ushort values; unlike the other structs it has neither a
    /// DeviceId nor a TOW field.
    /// </summary>
    public struct ProcInfoEpoch_t
    {
      public const string CSV_HEADER = "TOW;GPS;Vehicle;Field;Registration;Navigation;Isobus;VRA;OpenGL;Diagnostics;Height Map;Total";
      private const short ID = (short)EpochId.ProcInfo;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 header bytes + 11 × 2 bytes + 2 PADDING bytes = 32.
      /// </summary>
      private const short LENGTH = 32;

      public ushort Gps;
      public ushort Veh;
      public ushort Fld;
      public ushort Reg;
      public ushort Nav;
      public ushort Ibs;
      public ushort Vra;
      public ushort Gfx;
      public ushort Diag;
      public ushort HeightMap;
      public ushort Total;
      

      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(Gps);
        writer.Write(Veh);
        writer.Write(Fld);
        writer.Write(Reg);
        writer.Write(Nav);
        writer.Write(Ibs);
        writer.Write(Vra);
        writer.Write(Gfx);
        writer.Write(Diag);
        writer.Write(HeightMap);
        writer.Write(Total);
        writer.Write(PADDING);
        writer.Write(PADDING);

        return LENGTH;
      }

      /// <summary>
      /// Reads the eleven ushorts in the order Write emits them; the two padding bytes are left for
      /// the converter's scan.
      /// </summary>
      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}",
                             TOW,
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16(),
                             reader.ReadUInt16());
      }
    }

    /// <summary>
    /// GPS status record. TOW is a field here, but Write does not emit it, so the CSV TOW again
    /// comes from the last Time record.
    /// </summary>
    public struct GpsInfoEpoch_t
    {
      public const string CSV_HEADER = "TOW;PVTmode;MeanCorrAge;DiffCorrAge;PVTmodeAUX";
      private const short ID = (short)EpochId.GpsInfo;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 + 1 (PVTmode) + 2 (MeanCorrAge) + 4 (DiffCorrAge) + 1 (PVTmodeAux) = 16, with no
      /// padding.
      /// </summary>
      private const short LENGTH = 16;


      public int TOW;
      public byte PVTmode;
      public ushort MeanCorrAge;
      public float DiffCorrAge;
      public byte PVTmodeAux;


      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(PVTmode);
        writer.Write(MeanCorrAge);
        writer.Write(DiffCorrAge);
        writer.Write(PVTmodeAux);

        return LENGTH;
      }

      /// <summary>
      /// Reads the fields in Write's order. DiffCorrAge is printed with two decimals, e.g. 1.234
      /// becomes 1.23.
      /// </summary>
      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2};{3:F2};{4}",
                             TOW,
                             reader.ReadByte(),
                             reader.ReadUInt16(),
                             reader.ReadSingle(),
                             reader.ReadByte());
      }
    }

    /// <summary>
    /// Attitude record shared by the tractor (DeviceId 0) and implement (DeviceId 1) instances; the
    /// Id column in the CSV tells them apart.
    /// </summary>
    public struct AttitudeEpoch_t
    {
      public const string CSV_HEADER = "TOW;Id;Speed;Roll;Pitch;Yaw;GPSyaw;GPSyawInvalid;TowedYaw;TowedYawInvalid;Reverse;FrontAngle;RearAngle";
      private const short ID = (short)EpochId.Attitude;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 + 1 (DeviceId) + 9 floats × 4 + 3 bools × 1 = 44; BinaryWriter stores each bool as one
      /// byte.
      /// </summary>
      private const short LENGTH = 44;

      public byte DeviceId;
      public float Speed;
      public float Roll;
      public float Pitch;
      public float Yaw;
      public float GPSyaw;
      public bool GPSyawInvalid;
      public float TowedYaw;
      public bool TowedYawInvalid;
      public bool Reverse;
      public float FrontAngle;
      public float RearAngle;


      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(DeviceId);
        writer.Write(Speed);
        writer.Write(Roll);
        writer.Write(Pitch);
        writer.Write(Yaw);
        writer.Write(GPSyaw);
        writer.Write(GPSyawInvalid);
        writer.Write(TowedYaw);
        writer.Write(TowedYawInvalid);
        writer.Write(Reverse);
        writer.Write(FrontAngle);
        writer.Write(RearAngle);

        return LENGTH;
      }

      /// <summary>
      /// The reads must mirror Write exactly, including where the bools sit after GPSyaw, TowedYaw
      /// and Reverse; reordering either side shifts every later column.
      /// </summary>
      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2:F3};{3:F3};{4:F3};{5:F3};{6:F3};{7};{8:F3};{9};{10};{11:F3};{12:F3}", 
                             TOW,
                             reader.ReadByte(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadBoolean(),
                             reader.ReadSingle(),
                             reader.ReadBoolean(),
                             reader.ReadBoolean(),
                             reader.ReadSingle(),
                             reader.ReadSingle());
      }
    }

    /// <summary>
    /// Position record for the tractor (DeviceId 0) or the rear implement (DeviceId 1), holding
    /// three xyz triples in the order NP, DRP, ANT.
    /// </summary>
    public struct VehPosEpoch_t
    {
      public const string CSV_HEADER = "TOW;Id;NPx;NPy;NPz;DRPx;DRPy;DRPz;ANTx;ANTy;ANTz";
      private const short ID = (short)EpochId.VehPos;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 + 1 + 9 × 4 + 3 PADDING bytes = 48.
      /// </summary>
      private const short LENGTH = 48;

      public byte DeviceId;
      public float NPx;
      public float NPy;
      public float NPz;
      public float DRPx;
      public float DRPy;
      public float DRPz;
      public float ANTx;
      public float ANTy;
      public float ANTz;


      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(DeviceId);
        writer.Write(NPx);
        writer.Write(NPy);
        writer.Write(NPz);
        writer.Write(DRPx);
        writer.Write(DRPy);
        writer.Write(DRPz);
        writer.Write(ANTx);
        writer.Write(ANTy);
        writer.Write(ANTz);
        writer.Write(PADDING);
        writer.Write(PADDING);
        writer.Write(PADDING);

        return LENGTH;
      }

      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2:F3};{3:F3};{4:F3};{5:F3};{6:F3};{7:F3};{8:F3};{9:F3};{10:F3}", 
                             TOW,
                             reader.ReadByte(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle());
      }
    }

    /// <summary>
    /// Eight analog input readings. There is no DeviceId, so at most one such record is written per
    /// Update.
    /// </summary>
    public struct AnalogInEpoch_t
    {
      public const string CSV_HEADER = "TOW;AI0;AI1;AI2;AI3;AI4;AI5;AI6;AI7";
      private const short ID = (short)EpochId.AnalogIn;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 header bytes + 8 floats × 4 = 40.
      /// </summary>
      private const short LENGTH = 40;
      

      public float AI0;
      public float AI1;
      public float AI2;
      public float AI3;
      public float AI4;
      public float AI5;
      public float AI6;
      public float AI7;


      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(AI0);
        writer.Write(AI1);
        writer.Write(AI2);
        writer.Write(AI3);
        writer.Write(AI4);
        writer.Write(AI5);
        writer.Write(AI6);
        writer.Write(AI7);

        return LENGTH;
      }

      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1:F4};{2:F4};{3:F4};{4:F4};{5:F4};{6:F4};{7:F4};{8:F4}", 
                             TOW,
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle());
      }
    }

    /// <summary>
    /// Control output record for the main (DeviceId 0) or aux (DeviceId 1) controller. The field
    /// declaration order differs from the wire order: Write puts Engaged right after SteeringFlag,
    /// and both Read and CSV_HEADER follow the wire order.
    /// </summary>
    public struct ControlOutputEpoch_t
    {
      public const string CSV_HEADER = "TOW;Id;Current;Desired;InputError;SteeringFlag;Engaged;ValveOutput1;ValveOutput2;ControlOutput;LateralError;HeadingError";
      private const short ID = (short)EpochId.CtrlOutput;
      private const short CRC = 0x0;
      /// <summary>
      /// 8 + 1 (DeviceId) + 12 (three floats) + 1 (SteeringFlag) + 1 (Engaged) + 20 (five floats) +
      /// 1 PADDING = 44.
      /// </summary>
      private const short LENGTH = 44;

      public byte DeviceId;
      public float Current;
      public float Desired;
      public float InputError;
      public byte SteeringFlag;
      public float ValveOutput1;
      public float ValveOutput2;
      public float ControlOutput;
      public bool Engaged;
      public float LateralError;
      public float HeadingError;


      public int Write(BinaryWriter writer)
      {
        writer.Write(SYNC);
        writer.Write(CRC);
        writer.Write(ID);
        writer.Write(LENGTH);

        writer.Write(DeviceId);
        writer.Write(Current);
        writer.Write(Desired);
        writer.Write(InputError);
        writer.Write(SteeringFlag);
        writer.Write(Engaged);
        writer.Write(ValveOutput1);
        writer.Write(ValveOutput2);
        writer.Write(ControlOutput);
        writer.Write(LateralError);
        writer.Write(HeadingError);
        writer.Write(PADDING);


        return LENGTH;
      }

      /// <summary>
      /// Reads SteeringFlag as a byte and Engaged as a bool, matching their positions in Write; the
      /// trailing padding byte is left unread.
      /// </summary>
      public static string Read(ref BinaryReader reader, int TOW)
      {
        return string.Format("{0};{1};{2:F3};{3:F3};{4:F3};{5};{6};{7:F3};{8:F3};{9:F3};{10:F3};{11:F3}", 
                             TOW,
                             reader.ReadByte(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadByte(),
                             reader.ReadBoolean(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(),
                             reader.ReadSingle(), 
                             reader.ReadSingle());
      }
    }

    #endregion


    /// <summary>
    /// Callers assign these fields between Update calls, and Update writes whatever they hold at
    /// that moment.
    /// </summary>
    public TimeEpoch_t Time;
    public ProcInfoEpoch_t ProcInfo;
    public SysInfoEpoch_t SysInfo;
    public GpsInfoEpoch_t GpsInfo;
    public AttitudeEpoch_t TractorAttitude;
    public AttitudeEpoch_t ImplementAttitude;
    public VehPosEpoch_t TractorPos;
    public VehPosEpoch_t RearImplementPos;
    public ControlOutputEpoch_t MainCtrlOut;
    public ControlOutputEpoch_t Aux1CtrlOut;
    public AnalogInEpoch_t AnalogInputs;

    #region -- Private members --

    /// <summary>
    /// Backing field of IsLogging; only Start, Stop and checkFileSize change it.
    /// </summary>
    bool isLogging;

    /// <summary>
    /// First byte of every trace file, compared by CheckVersion.
    /// </summary>
    private const byte VERSION = 8;

    /// <summary>
    /// Per-category switches set from the Start bitmask and read by Update.
    /// </summary>
    bool flgAttMain;
    bool flgAttAux1;
    bool flgPosMain;
    bool flgPosAux1;
    bool flgAnalogIn;
    bool flgProcInfo;
    bool flgCtrlOutMain;
    bool flgCtrlOutAux1;

    string filePath;
    FileStream fStream;
    BinaryWriter binWriter;
    /// <summary>
    /// Bytes written to the current file, starting at 1 for the version byte; checkFileSize
    /// compares it with MAXSIZE.
    /// </summary>
    int totalBytesLogged;

    /// <summary>
    /// Set last in Start and cleared in Stop; Update does nothing while it is false.
    /// </summary>
    bool initialized;

    /// <summary>
    /// TOW of the last batch written.
    /// </summary>
    int prevUpdate;
    /// <summary>
    /// Smallest TOW step between batches; Start sets it to a multiple of 100.
    /// </summary>
    int updateInterval;

    #endregion

    #region -- CSV Headers --

    /// <summary>
    /// Column headers for the Ibs_ records; each lists its columns in the order the matching
    /// readIbs* method emits them.
    /// </summary>
    private const string IBS_LLA_HEADER = "TOW;WNc;PVT_error;PVT_Mode;Lat;Lon;Alt;Vn;Ve;Vu;TreuCOG;HeadingVelocity;SpeedVelocity";
    private const string IBS_XYZ_HEADER = "TOW;WNc;PVT_error;PVT_Mode;X;Y;Z;HeadingPositions;SpeedPositions";
    private const string IBS_NAV_HEADER = "TOW;WNc;VehPos.x;VehPos.y;VehPos.z;VehNavPos.x;VehNavPos.y;VehNavPos.z;" +
                                          "SwaNavPos.x;SwaNavPos.y;SwaNavPos.z;errVehPos;errVehNavPos;inFieldHeading";
    private const string IBS_SWATH_HEADER = "TOW;WNc;swath.a.x;swath.a.y;swath.a.z;swath.b.x;swath.b.y;swath.b.z;" +
                                            "tVector.x;tVector.y;tVector.z;SwathNr";
    private const string IBS_CTRL_HEADER = "TOW;WNc;NavHeading;CtrlOutput;Curvature;Control";


    #endregion
    #region -- Private static definitions --

    /// <summary>
    /// Sync word that starts every record. The converter recognises a record only by finding its
    /// bytes 0x40, 0x24 in sequence.
    /// </summary>
    private const short SYNC = 0x2440;
    /// <summary>
    /// Size of the four header shorts (SYNC, CRC, ID, LENGTH); every LENGTH constant includes it.
    /// </summary>
    private const byte HEADERSIZE = 8;
    private const byte PADDING = 0x0;

    /// <summary>
    /// Byte limit at which checkFileSize starts a new file. The check runs before each batch, so a
    /// file can pass the limit by up to one batch, which is 392 bytes with every category enabled.
    /// </summary>
    private const int MAXSIZE = 2000000;
    /// <summary>
    /// Age in days beyond which historyCleanUp deletes .bin files.
    /// </summary>
    private const int MAXDAYS = 10;

    /// <summary>
    /// Factor for converting radians to degrees, used by the readIbs* methods; about 57.2958.
    /// </summary>
    private const double RAD2DEG = 180.0 / Math.PI;

    #endregion

    #region -- Constructor --

    /// <summary>
    /// Gives each pair of shared structs its DeviceId: 0 for tractor or main, 1 for implement or
    /// aux. ProcInfo keeps its default value.
    /// </summary>
    public BinTrace()
    {
      Time = new TimeEpoch_t();

      SysInfo = new SysInfoEpoch_t();
      GpsInfo = new GpsInfoEpoch_t();

      TractorAttitude = new AttitudeEpoch_t();
      TractorAttitude.DeviceId = 0;

      ImplementAttitude = new AttitudeEpoch_t();
      ImplementAttitude.DeviceId = 1;

      TractorPos = new VehPosEpoch_t();
      TractorPos.DeviceId = 0;

      RearImplementPos = new VehPosEpoch_t();
      RearImplementPos.DeviceId = 1;

      MainCtrlOut = new ControlOutputEpoch_t();
      MainCtrlOut.DeviceId = 0;

      Aux1CtrlOut = new ControlOutputEpoch_t();
      Aux1CtrlOut.DeviceId = 1;

      AnalogInputs = new AnalogInEpoch_t();
    }

    #endregion

    #region -- Public member functions --

    /// <summary>
    /// Writes at most one batch per call. The only clock it uses is Time.TOW, which the caller
    /// sets.
    /// </summary>
    public void Update()
    {
      if (!IsLogging) return;

      if (!initialized) return;

      // Skips while TOW is still within the interval after the last batch. With updateInterval 200
      // and prevUpdate 1000, TOW 1100 is skipped and TOW 1200 writes. A TOW lower than prevUpdate,
      // such as after the counter restarts, is not skipped, so logging resumes at once.
      if (Time.TOW >= prevUpdate && Time.TOW - prevUpdate < updateInterval) return;

      prevUpdate = Time.TOW;
      
      // The rollover happens before the batch, so a batch is never split across two files.
      checkFileSize();

      // Time has to come first in each batch, because the converter takes the TOW for every later
      // record from the last Time record it saw.
      totalBytesLogged += Time.Write(binWriter);
      totalBytesLogged += SysInfo.Write(binWriter);
      totalBytesLogged += GpsInfo.Write(binWriter);
      
      // Optional records follow in a fixed order. With every bit set a batch totals
      // 20+12+16+2×44+2×48+40+32+2×44 = 392 bytes.
      if (flgAttMain) totalBytesLogged += TractorAttitude.Write(binWriter);
      if (flgAttAux1) totalBytesLogged += ImplementAttitude.Write(binWriter);

      if (flgPosMain) totalBytesLogged += TractorPos.Write(binWriter);
      if (flgPosAux1) totalBytesLogged += RearImplementPos.Write(binWriter);

      if (flgAnalogIn) totalBytesLogged += AnalogInputs.Write(binWriter);

      if (flgProcInfo) totalBytesLogged += ProcInfo.Write(binWriter);

      if (flgCtrlOutMain) totalBytesLogged += MainCtrlOut.Write(binWriter);
      if (flgCtrlOutAux1) totalBytesLogged += Aux1CtrlOut.Write(binWriter);
    }

    /// <summary>
    /// Deletes old traces under the path directory and opens a new file, then sets the pacing
    /// interval and category filters before setting initialized, which Update checks.
    /// </summary>
    public void Start(string path, int interval, int messageCategories)
    {
			filePath = path;
      historyCleanUp();
      createFile();

      IsLogging = true;

      // Cap the update interval to 100ms (i.e. 10Hz)
      if (interval < 100) interval = 100;
      // Rounds down to a multiple of 100: 250 becomes 200 and 399 becomes 300. Values below 100
      // have already become 100.
      if (interval % 100 != 0) interval -= interval % 100;
      updateInterval = interval;

      // Each flag is true when its bit is set in messageCategories; other bits are ignored.
      flgAttMain = ((messageCategories & (int)Category.AttitudeMain) == (int)Category.AttitudeMain);
      flgAttAux1 = ((messageCategories & (int)Category.AttitudeAux1) == (int)Category.AttitudeAux1);

      flgPosMain = ((messageCategories & (int)Category.PosMain) == (int)Category.PosMain);
      flgPosAux1 = ((messageCategories & (int)Category.PosAux1) == (int)Category.PosAux1);

      flgProcInfo = ((messageCategories & (int)Category.ProcInfo) == (int)Category.ProcInfo);
      flgAnalogIn = ((messageCategories & (int)Category.AnalogIn) == (int)Category.AnalogIn);

      flgCtrlOutMain = ((messageCategories & (int)Category.CtrlOutMain) == (int)Category.CtrlOutMain);
      flgCtrlOutAux1 = ((messageCategories & (int)Category.CtrlOutAux1) == (int)Category.CtrlOutAux1);

      initialized = true;
    }

    /// <summary>
    /// Does nothing when not logging, so a second call has no effect.
    /// </summary>
    public void Stop()
    {
      if (IsLogging)
      {
        IsLogging = false;
        initialized = false;

        closeFile();
      }
    }


    /// <summary>
    /// Opens the file only to look at its first byte and reports whether it equals VERSION. version
    /// receives that value, or -1 when the file is empty.
    /// </summary>
    public bool CheckVersion(string file, ref int version)
    {
      FileStream fStream = File.OpenRead(file);
      BinaryReader reader = new BinaryReader(fStream);
      
      // PeekChar decodes a character without advancing. For the single version byte that
      // createFile writes, this is the byte's own value, e.g. 8.
      version = reader.PeekChar();
      
      reader.Close();
      fStream.Close();

      return version == VERSION;
    }

    /// <summary>
    /// Writes one CSV file next to inputFile holding only the records of outputId; for example,
    /// trace.bin with EpochId.Attitude gives trace_att.csv. An id outside the listed cases gets no
    /// suffix and no header line.
    /// </summary>
    public void ConvertToAscii(string inputFile, EpochId outputId)
    {
      string dir = Path.GetDirectoryName(inputFile);
      string file = Path.GetFileNameWithoutExtension(inputFile);

      switch (outputId)
      {
        case EpochId.Attitude: file += "_att.csv"; break;
        case EpochId.VehPos: file += "_pos.csv"; break;
        case EpochId.CtrlOutput: file += "_ctrl.csv"; break;
        case EpochId.AnalogIn: file += "_ai.csv"; break;

        case EpochId.Time: file += "_dtm.csv"; break;
        case EpochId.SysInfo: file += "_sys.csv"; break;
        case EpochId.GpsInfo: file += "_gps.csv"; break;
        case EpochId.ProcInfo: file += "_proc.csv"; break;

        case EpochId.Ibs_PvtLLA: file += "_IBS_LLA.csv"; break;
        case EpochId.Ibs_PvtXYZ: file += "_IBS_XYZ.csv"; break;
        case EpochId.Ibs_Nav: file += "_IBS_Nav.csv"; break;
        case EpochId.Ibs_Swath: file += "_IBS_Swath.csv"; break;
        case EpochId.Ibs_Ctrl: file += "_IBS_Ctrl.csv"; break;
      }

			FileStream fStream = File.OpenRead(inputFile);
      BinaryReader reader = new BinaryReader(fStream);
      StreamWriter writer = new StreamWriter(Path.Combine(dir, file));

      try
      {
        switch (outputId)
        {
          case EpochId.Time: writer.WriteLine(TimeEpoch_t.CSV_HEADER); break;
          case EpochId.SysInfo: writer.WriteLine(SysInfoEpoch_t.CSV_HEADER); break;
          case EpochId.GpsInfo: writer.WriteLine(GpsInfoEpoch_t.CSV_HEADER); break;
          case EpochId.Attitude: writer.WriteLine(AttitudeEpoch_t.CSV_HEADER); break;
          case EpochId.VehPos: writer.WriteLine(VehPosEpoch_t.CSV_HEADER); break;
          case EpochId.AnalogIn: writer.WriteLine(AnalogInEpoch_t.CSV_HEADER); break;
          case EpochId.ProcInfo: writer.WriteLine(ProcInfoEpoch_t.CSV_HEADER); break;
          case EpochId.CtrlOutput: writer.WriteLine(ControlOutputEpoch_t.CSV_HEADER); break;

          case EpochId.Ibs_PvtLLA: writer.WriteLine(IBS_LLA_HEADER); break;
          case EpochId.Ibs_PvtXYZ: writer.WriteLine(IBS_XYZ_HEADER); break;
          case EpochId.Ibs_Nav: writer.WriteLine(IBS_NAV_HEADER); break;
          case EpochId.Ibs_Swath: writer.WriteLine(IBS_SWATH_HEADER); break;
          case EpochId.Ibs_Ctrl: writer.WriteLine(IBS_CTRL_HEADER); break;
        }

        // TOW stays 0 until the first Time record, so records found before it carry TOW 0.
        int TOW = 0;

        string line = "";

        // Skip the version
        byte[] buffer = { reader.ReadByte(), reader.ReadByte() };

        // The two-byte window starts as the version byte plus the next byte. In a file from
        // createFile that is {8, 0x40}, which fails the sync test; one shift later it is {0x40,
        // 0x24}, which is the first record.
        while (true)
        {
          // Rebuilds a little-endian short from the window. On a match, the next six bytes are the
          // CRC, id and length.
          if ((short)(((buffer[1] & 0xff) << 8) | buffer[0]) == SYNC)
          {
            reader.ReadInt16(); // Skip the CRC

            // Get the ID
            byte[] id = { reader.ReadByte(), reader.ReadByte() };
            // The id is put together in the same little-endian way as the sync word.
            EpochId epochId = (EpochId)(short)(((id[1] & 0xff) << 8) | id[0]);

            reader.ReadInt16(); // Skip the LENGTH

            // Each Read consumes its payload but not trailing padding. An id with no case reads
            // nothing, and the scan carries on from the byte after the header.
            switch (epochId)
            {
              case EpochId.Time: line = TimeEpoch_t.Read(ref reader, ref TOW); break;
              case EpochId.SysInfo: line = SysInfoEpoch_t.Read(ref reader, TOW); break;
              case EpochId.GpsInfo: line = GpsInfoEpoch_t.Read(ref reader, TOW); break;
              case EpochId.Attitude: line = AttitudeEpoch_t.Read(ref reader, TOW); break;
              case EpochId.VehPos: line = VehPosEpoch_t.Read(ref reader, TOW); break;
              case EpochId.AnalogIn: line = AnalogInEpoch_t.Read(ref reader, TOW); break;
              case EpochId.ProcInfo: line = ProcInfoEpoch_t.Read(ref reader, TOW); break;
              case EpochId.CtrlOutput: line = ControlOutputEpoch_t.Read(ref reader, TOW); break;

              case EpochId.Ibs_PvtLLA: line = readIbsLLAEpoch(ref reader); break;
              case EpochId.Ibs_PvtXYZ: line = readIbsXYZEpoch(ref reader); break;
              case EpochId.Ibs_Nav: line = readIbsNavEpoch(ref reader); break;
              case EpochId.Ibs_Swath: line = readIbsSwathEpoch(ref reader); break;
              case EpochId.Ibs_Ctrl: line = readIbsCtrlEpoch(ref reader); break;
            }

            // Every known record is parsed even when it is not written, so the TOW from Time
            // records stays current.
            if (epochId == outputId)
            {
              writer.WriteLine(line);
            }
          }

          // Slides the window one byte. After a record the first byte is 0x24, so the same
          // position cannot match twice. The loop has no exit of its own: it ends when ReadByte
          // passes the end of the file and throws.
          buffer[0] = buffer[1];
          buffer[1] = reader.ReadByte();
        }
      }
      catch (EndOfStreamException e)
      {
        // End of file is the normal way out of the loop. A record cut off at the end also lands
        // here, and its line is not written.
        Console.WriteLine("{0} caught and ignored. Using default values.", e.GetType().Name);
      }
      finally
      {
        reader.Close();
        fStream.Close();
        writer.Close();
      }
    }

    #endregion

    #region -- Private member functions --

    /// <summary>
    /// Ibs_PvtLLA payload: TOW and WNc, two status bytes, three doubles and six floats, matching
    /// IBS_LLA_HEADER column for column. Lat, Lon and Alt keep eight decimals.
    /// </summary>
    private static string readIbsLLAEpoch(ref BinaryReader reader)
    {
      string line = "";

      line += reader.ReadUInt32().ToString();
      line += ";" + reader.ReadUInt16();
      line += ";" + reader.ReadByte();
      line += ";" + reader.ReadByte();

      line += ";" + reader.ReadDouble().ToString("F8");
      line += ";" + reader.ReadDouble().ToString("F8");
      line += ";" + reader.ReadDouble().ToString("F8");

      line += ";" + reader.ReadSingle().ToString("F3");
      line += ";" + reader.ReadSingle().ToString("F3");
      line += ";" + reader.ReadSingle().ToString("F3");

      line += ";" + reader.ReadSingle().ToString("F3");
      // Only HeadingVelocity is converted by RAD2DEG, e.g. 1.5708 becomes 90.000; the other five
      // floats are printed as stored.
      line += ";" + ((float)(reader.ReadSingle() * RAD2DEG)).ToString("F3");
      line += ";" + reader.ReadSingle().ToString("F3");

      return line;
    }

    /// <summary>
    /// Same leading fields as the LLA record, then X, Y and Z as doubles with three decimals and
    /// two floats.
    /// </summary>
    private static string readIbsXYZEpoch(ref BinaryReader reader)
    {
      string line = "";

      line += reader.ReadUInt32().ToString();
      line += ";" + reader.ReadUInt16();
      line += ";" + reader.ReadByte();
      line += ";" + reader.ReadByte();

      line += ";" + reader.ReadDouble().ToString("F3");
      line += ";" + reader.ReadDouble().ToString("F3");
      line += ";" + reader.ReadDouble().ToString("F3");

      // HeadingPositions is converted to degrees; SpeedPositions is not.
      line += ";" + ((float)(reader.ReadSingle() * RAD2DEG)).ToString("F3");
      line += ";" + reader.ReadSingle().ToString("F3");

      return line;
    }

    /// <summary>
    /// Eleven int32 values are thousandths, e.g. 12345 becomes 12.345. They are followed by one
    /// float heading, which is converted with RAD2DEG.
    /// </summary>
    private static string readIbsNavEpoch(ref BinaryReader reader)
    {
      string line = "";

      line += reader.ReadUInt32().ToString();
      line += ";" + reader.ReadUInt16();

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + ((float)(reader.ReadSingle() * RAD2DEG)).ToString("F3");

      return line;
    }

    /// <summary>
    /// Three int32 xyz triples scaled by 1/1000 as in the Nav record, then the swath number as a
    /// ushort.
    /// </summary>
    private static string readIbsSwathEpoch(ref BinaryReader reader)
    {
      string line = "";

      line += reader.ReadUInt32().ToString();
      line += ";" + reader.ReadUInt16();

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");
      line += ";" + (reader.ReadInt32() / 1000.0f).ToString("F3");

      line += ";" + reader.ReadUInt16();

      return line;
    }

    /// <summary>
    /// Builds the CSV line from six fields, then consumes three more bytes that do not appear in
    /// it.
    /// </summary>
    private static string readIbsCtrlEpoch(ref BinaryReader reader)
    {
      string line = string.Format("{0};{1};{2:F2};{3:F2};{4};{5}",
                                  reader.ReadUInt32(),
                                  reader.ReadUInt16(),
                                  reader.ReadSingle(),
                                  reader.ReadSingle(),
                                  reader.ReadUInt16(),
                                  reader.ReadByte());

      reader.ReadByte();
      reader.ReadByte();
      reader.ReadByte();

      return line;
    }
    
    /// <summary>
    /// Opens a new trace file and writes its version byte. filePath must already be set, as Start
    /// and checkFileSize ensure.
    /// </summary>
    private void createFile()
    {
      // Create the directory if not existing yet
      if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath); 

			// Create the filename as YYYYMMDD_HHmm.bin
      string name = Path.Combine(filePath, DateTime.Now.ToString("yyyyMMdd_HHmm") + ".bin");

      // FileMode.Create replaces any existing file with the same name.
      fStream = new FileStream(name, FileMode.Create, FileAccess.Write);
      binWriter = new BinaryWriter(fStream);

      binWriter.Write(VERSION);
  
      // Counting starts at one byte for VERSION, so MAXSIZE covers the whole file.
      totalBytesLogged = sizeof(byte);
    }

    /// <summary>
    /// Closing binWriter flushes it and also closes fStream, so the later fStream.Close has nothing
    /// left to release.
    /// </summary>
    private void closeFile()
    {
      binWriter.Close();
      binWriter = null;

      fStream.Close();
      fStream = null;
    }

    /// <summary>
    /// Called by Update before each batch. Once totalBytesLogged reaches MAXSIZE, the file is
    /// closed and a fresh one started, with the count reset to 1; IsLogging reads false while the
    /// files are swapped. At 392 bytes every 100 ms, a file fills after about 5,100 batches,
    /// roughly 8.5 minutes.
    /// </summary>
    private void checkFileSize()
    {
      // Create a new file when the maximum is reached
      if (totalBytesLogged < MAXSIZE) return;

      IsLogging = false;

      closeFile();
      createFile();

      IsLogging = true;
    }

    /// <summary>
    /// Runs once per Start. It deletes every *.bin file directly in filePath whose creation time is
    /// more than MAXDAYS before now; if the directory is missing there is nothing to delete.
    /// </summary>
    private void historyCleanUp()
    {
      if (!Directory.Exists(filePath)) return;

      DirectoryInfo directory = new DirectoryInfo(filePath);
      FileInfo[] files = directory.GetFiles("*.bin");

      DateTime cutoff = DateTime.Now.AddDays(-MAXDAYS);

      foreach (FileInfo f in files)
        if (f.CreationTime < cutoff) f.Delete();
    }

    #endregion

    #region -- Get-Set methods --

    /// <summary>
    /// Callers can read it; only this class can set it.
    /// </summary>
    public bool IsLogging
    {
			get { return isLogging; }
			private set { isLogging = value; }
    }

    #endregion


    /// <summary>
    /// Field layout of an Ibs_PvtLLA payload in the order readIbsLLAEpoch reads it. The converter
    /// formats straight from the reader and does not fill this struct.
    /// </summary>
    public struct Ibs_PvtLLA_Epoch_t
    {
      public int TOW;
      public short WNc;
      public byte Error;
      public byte Mode;
      public double Lat;
      public double Lon;
      public double Alt;
      public float Vn;
      public float Ve;
      public float Vu;
      public float TrueCOG;
      public float HeadingVelocity;
      public float SpeedVelocity;
    }

    /// <summary>
    /// Field layout of an Ibs_PvtXYZ payload in the order readIbsXYZEpoch reads it.
    /// </summary>
    public struct Ibs_PvtXYZ_Epoch_t
    {
      public int TOW;
      public short WNc;
      public byte Error;
      public byte Mode;
      public double X;
      public double Y;
      public double Z;
      public float HeadingPositions;
      public float SpeedPositions;
    }

  }
}
