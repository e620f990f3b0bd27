/*
 * Holds the data decoded for one detected camera, plus lookup data that every instance shares
 * through static fields. The packet constructor hands the raw buffer to CreateCodeBlock, which
 * receives the operation code and code-block list by reference. Only when a list comes back does
 * it pass that list, with the MAC pointer, to AnalyzeDeviceInfo. Initialize builds the static
 * model table and the adjusted-model-name array; each part is built only while it is still null,
 * so repeated calls are harmless. Condition, ErrorInformation, OperationCode and RetValue are
 * plain fields behind read-write properties.
 */
using System.Collections;
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcFileIO;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class DetectedDeviceInfoCamera : BootpInfoDevice
    {
        /// <summary>
        /// These values are not single bits and they overlap, so compare them whole rather than as
        /// flags: for example (0xF01 &amp; 0x100) is nonzero, which would wrongly match
        /// NonConnectionLink.
        /// </summary>
        public enum eCondition
        {
            None = 0,
            NonConnectionLink = 0x100,
            SettingStaticeMode = 0x300,
            RunningDHCPProtocol = 0x401,
            RunningPCSetupProtocol = 0xf01,
            CompleteNetworkConfiguration = 0x8D00,
        }


        /// <summary>
        /// Unlike eCondition, each non-zero member here takes its own bit (0x1, 0x2, 0x100,
        /// 0x8000), so no member overlaps another.
        /// </summary>
        public enum eErrorInformation
        {
            NoError = 0,
            InvalidStatusOfPcSetup = 1,
            RunningFirmwareVersionUp = 0x2,
            ConnectionLinkTimeout = 0x100,
            NotDetectTheDHCPServer = 0x8000
        }


        /// <summary>
        /// Assigned by CreateCodeBlock through a ref argument in the packet constructor; it is null
        /// until then. The copy constructor shares this same list object rather than cloning it.
        /// </summary>
        protected ArrayList m_pCodeBlocks;
        

        /// <summary>
        /// In most families the suffixed variants follow the base code: A is base+1, CE is base+2
        /// and CN is base+4 (BB_HCM381 is 0x60, 0x61, 0x62, 0x64). Every value must stay distinct,
        /// because Initialize uses them as dictionary keys. A repeated value would make Add throw,
        /// and Initialize would then log the exception and return false.
        /// </summary>
        protected enum CameraModels
        {
            BL_C10 = 0x00,
            BL_C10A = 0x01,
            BL_C10CE = 0x02,

            BL_C30 = 0x10,
            BL_C30A = 0x11,
            BL_C30CE = 0x12,
            BL_C30C = 0x13,
            BL_C30CN = 0x14,

            BL_C20 = 0x28,
            BL_C20A = 0x29,
            BL_C20CE = 0x2A,

            BB_HCS301 = 0x18,
            BB_HCS301A = 0x19,
            BB_HCS301CE = 0x1A,

            BB_HCM311 = 0x20,
            BB_HCM311A = 0x21,
            BB_HCM311CE = 0x22,
            BB_HCM311CN = 0x24,

            BB_HCM331 = 0x30,
            BB_HCM331A = 0x31,
            BB_HCM331CE = 0x32,
            BB_HCM331CN = 0x34,

            BB_HCE481 = 0x38,
            BB_HCE481A = 0x39,
            BB_HCE481CE = 0x3A,

            BB_HCM351 = 0x40,
            BB_HCM351A = 0x41,

            BB_HCM403 = 0x48,
            BB_HCM403A = 0x49,
            BB_HCM403CE = 0x4A,

            BB_HCM371 = 0x50,
            BB_HCM371A = 0x51,

            BB_HCM381 = 0x60,
            BB_HCM381A = 0x61,
            BB_HCM381CE = 0x62,
            BB_HCM381CN = 0x64,

            BB_HCM110 = 0x70,
            BB_HCM110A = 0x71,
            BB_HCM110CE = 0x72,

            BB_HCM100 = 0xE0,
            BB_HCM100A = 0xE1,
            BB_HCM100CE = 0xE2,

            BL_C1 = 0x80,
            BL_C1A = 0x81,
            BL_C1CE = 0x82,
            BL_C1CN = 0x84,

            BL_C15 = 0xA0,
            BL_C15A = 0xA1,
            BL_C15CE = 0xA2,

            BL_C11 = 0xB0,
            BL_C11A = 0xB1,
            BL_C11CE = 0xB2,

            BL_C31 = 0xC0,
            BL_C31A = 0xC1,
            BL_C31CE = 0xC2,

            KX_HCM171A = 0x09,
            KX_HCM280A = 0x91,

            KX_CM70 = 0xD0,
            KX_CM70A = 0xD1,
            KX_CM70CE = 0xD2,
        }


        /// <summary>
        /// Initialize pairs each member with the CameraModels member of the same name. BL models
        /// sit in 10003xxx, BB models in 10004xxx and KX models in 10005xxx. Within a range the
        /// numbers don't follow CameraModels order, so adding a model takes an entry in both enums
        /// plus a matching Add line.
        /// </summary>
        protected enum WordID
        {
            BL_C10 = 10003000,
            BL_C10A = 10003001,
            BL_C10CE = 10003002,
            BL_C30 = 10003003,
            BL_C30A = 10003004,
            BL_C30CE = 10003005,
            BL_C30C = 10003018,
            BL_C30CN = 10003019,
            BL_C20 = 10003020,
            BL_C20A = 10003021,
            BL_C20CE = 10003022,
            BL_C1 = 10003006,
            BL_C1A = 10003007,
            BL_C1CE = 10003008,
            BL_C1CN = 10003023,
            BL_C15 = 10003009,
            BL_C15A = 10003010,
            BL_C15CE = 10003011,
            BL_C11 = 10003012,
            BL_C11A = 10003013,
            BL_C11CE = 10003014,
            BL_C31 = 10003015,
            BL_C31A = 10003016,
            BL_C31CE = 10003017,
            BB_HCS301 = 10004016,
            BB_HCS301A = 10004017,
            BB_HCS301CE = 10004018,
            BB_HCM311 = 10004000,
            BB_HCM311A = 10004001,
            BB_HCM311CE = 10004002,
            BB_HCM311CN = 10004019,
            BB_HCM331 = 10004003,
            BB_HCM331A = 10004004,
            BB_HCM331CE = 10004005,
            BB_HCM331CN = 10004020,
            BB_HCE481 = 10004021,
            BB_HCE481A = 10004022,
            BB_HCE481CE = 10004023,
            BB_HCM351 = 10004006,
            BB_HCM351A = 10004007,
            BB_HCM403 = 10004024,
            BB_HCM403A = 10004025,
            BB_HCM403CE = 10004026,
            BB_HCM371 = 10004008,
            BB_HCM371A = 10004009,
            BB_HCM381 = 10004010,
            BB_HCM381A = 10004011,
            BB_HCM381CE = 10004012,
            BB_HCM381CN = 10004027,
            BB_HCM110 = 10004013,
            BB_HCM110A = 10004014,
            BB_HCM110CE = 10004015,
            BB_HCM100 = 10004028,
            BB_HCM100A = 10004029,
            BB_HCM100CE = 10004030,
            KX_HCM171A = 10005004,
            KX_HCM280A = 10005000,
            KX_CM70 = 10005001,
            KX_CM70A = 10005002,
            KX_CM70CE = 10005003,
        }
        /// <summary>
        /// Static and null until Initialize fills it with one entry for every CameraModels member;
        /// all instances share it.
        /// </summary>
        private static Dictionary<CameraModels,WordID> m_wordModelNameTable;
        
        /// <summary>
        /// The setter swaps the reference, not the contents, so the caller and this object then
        /// work on the same ArrayList.
        /// </summary>
        public ArrayList CodeBlocks
        {
            set { m_pCodeBlocks = value; }
            get { return m_pCodeBlocks; }
        }

        private eCondition m_Condition;

        public eCondition Condition
        {
            set { m_Condition = value; }
            get { return m_Condition; }
        }

        private eErrorInformation m_ErrorInformation;

        public eErrorInformation ErrorInformation
        {
            set { m_ErrorInformation = value; }
            get { return m_ErrorInformation; }
        }

        private ushort m_OperationCode;

        public ushort OperationCode
        {
            set { m_OperationCode = value; }
            get { return m_OperationCode; }
        }
     
        /// <summary>
        /// Inherited state is left to base(src); the fields here are copied by assignment.
        /// m_pCodeBlocks therefore refers to the same ArrayList as src, and a change made through
        /// either object shows in both.
        /// </summary>
        public DetectedDeviceInfoCamera(DetectedDeviceInfoCamera src) : base(src)
        {
            m_pCodeBlocks = src.m_pCodeBlocks;
            m_Condition = src.m_Condition;
            m_ErrorInformation = src.m_ErrorInformation;
            m_OperationCode = src.m_OperationCode;
            m_RetValue = src.m_RetValue;
        }
        
        /// <summary>
        /// AnalyzeDeviceInfo runs only when CreateCodeBlock has produced a list. Otherwise
        /// m_OperationCode keeps whatever CreateCodeBlock gave it, and the MAC pointer goes unused.
        /// </summary>
        public unsafe DetectedDeviceInfoCamera(byte* pMacAddr, byte* pPacketBuf)
        {
            CreateCodeBlock(pPacketBuf, ref m_OperationCode, ref m_pCodeBlocks);
            if (null != m_pCodeBlocks)
            {
                AnalyzeDeviceInfo(pMacAddr, m_pCodeBlocks);
            }
        }
        /// <summary>
        /// Leaves every field here at its type default: Condition None, ErrorInformation NoError,
        /// OperationCode 0, RetValue false, CodeBlocks null.
        /// </summary>
        public DetectedDeviceInfoCamera() { }

        private bool m_RetValue;

        /// <summary>
        /// MarshalAs U1 makes the bool cross an interop boundary as one byte (0 or 1) instead of
        /// the default four-byte form.
        /// </summary>
        public bool RetValue
        {
            [param: MarshalAsAttribute(UnmanagedType.U1)]
            set { m_RetValue = value; }
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get { return m_RetValue; }
        }




        /// <summary>
        /// Static, so every instance sees one array. It stays null until Initialize gets past the
        /// configuration read.
        /// </summary>
        private static string[] m_adjustDetectedModelNameArry;

        /// <summary>
        /// Returns the shared array itself, so writing into it changes the names seen through every
        /// instance.
        /// </summary>
        public string[] AdjustDetectedModelNameArry
        {
            get { return m_adjustDetectedModelNameArry; }
        }


        /// <summary>
        /// Returns false if the configuration file fails to load or the AdjustModelName text can't
        /// be read; the array then stays null and the next call retries only that part. Any
        /// exception is written to the application log and also gives false.
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public static bool Initialize()
        {
            string szKeywordString = null;
            XmlDoc xmlDoc = null;

            try
            {
                if (null == m_wordModelNameTable)
                {
                    // Add throws on a duplicate key, and the catch below turns that into a false
                    // return.
                    m_wordModelNameTable = new Dictionary<CameraModels, WordID>();
        
                    m_wordModelNameTable.Add(CameraModels.BL_C10,WordID.BL_C10);
                    m_wordModelNameTable.Add(CameraModels.BL_C10A,WordID.BL_C10A);
                    m_wordModelNameTable.Add(CameraModels.BL_C10CE,WordID.BL_C10CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C30,WordID.BL_C30);
                    m_wordModelNameTable.Add(CameraModels.BL_C30A,WordID.BL_C30A);
                    m_wordModelNameTable.Add(CameraModels.BL_C30CE,WordID.BL_C30CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C30C,WordID.BL_C30C);
                    m_wordModelNameTable.Add(CameraModels.BL_C30CN,WordID.BL_C30CN);
                    m_wordModelNameTable.Add(CameraModels.BL_C20,WordID.BL_C20);
                    m_wordModelNameTable.Add(CameraModels.BL_C20A,WordID.BL_C20A);
                    m_wordModelNameTable.Add(CameraModels.BL_C20CE,WordID.BL_C20CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C1,WordID.BL_C1);
                    m_wordModelNameTable.Add(CameraModels.BL_C1A,WordID.BL_C1A);
                    m_wordModelNameTable.Add(CameraModels.BL_C1CE,WordID.BL_C1CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C1CN,WordID.BL_C1CN);
                    m_wordModelNameTable.Add(CameraModels.BL_C15,WordID.BL_C15);
                    m_wordModelNameTable.Add(CameraModels.BL_C15A,WordID.BL_C15A);
                    m_wordModelNameTable.Add(CameraModels.BL_C15CE,WordID.BL_C15CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C11,WordID.BL_C11);
                    m_wordModelNameTable.Add(CameraModels.BL_C11A,WordID.BL_C11A);
                    m_wordModelNameTable.Add(CameraModels.BL_C11CE,WordID.BL_C11CE);
                    m_wordModelNameTable.Add(CameraModels.BL_C31,WordID.BL_C31);
                    m_wordModelNameTable.Add(CameraModels.BL_C31A,WordID.BL_C31A);
                    m_wordModelNameTable.Add(CameraModels.BL_C31CE,WordID.BL_C31CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301,WordID.BB_HCS301);
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301A,WordID.BB_HCS301A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301CE,WordID.BB_HCS301CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311,WordID.BB_HCM311);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311A,WordID.BB_HCM311A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311CE,WordID.BB_HCM311CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311CN,WordID.BB_HCM311CN);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331,WordID.BB_HCM331);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331A,WordID.BB_HCM331A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331CE,WordID.BB_HCM331CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331CN,WordID.BB_HCM331CN);
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481,WordID.BB_HCE481);
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481A,WordID.BB_HCE481A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481CE,WordID.BB_HCE481CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM351,WordID.BB_HCM351);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM351A,WordID.BB_HCM351A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403,WordID.BB_HCM403);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403A,WordID.BB_HCM403A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403CE,WordID.BB_HCM403CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM371,WordID.BB_HCM371);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM371A,WordID.BB_HCM371A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381,WordID.BB_HCM381);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381A,WordID.BB_HCM381A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381CE,WordID.BB_HCM381CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381CN,WordID.BB_HCM381CN);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110,WordID.BB_HCM110);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110A,WordID.BB_HCM110A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110CE,WordID.BB_HCM110CE);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100,WordID.BB_HCM100);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100A,WordID.BB_HCM100A);
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100CE,WordID.BB_HCM100CE);
                    m_wordModelNameTable.Add(CameraModels.KX_HCM171A,WordID.KX_HCM171A);
                    m_wordModelNameTable.Add(CameraModels.KX_HCM280A,WordID.KX_HCM280A);
                    m_wordModelNameTable.Add(CameraModels.KX_CM70,WordID.KX_CM70);
                    m_wordModelNameTable.Add(CameraModels.KX_CM70A,WordID.KX_CM70A);
                    m_wordModelNameTable.Add(CameraModels.KX_CM70CE,WordID.KX_CM70CE);
                }

                if (null == m_adjustDetectedModelNameArry)
                {
                    // "AdjustDetectedModelName"文字列分割し、配列化
                    xmlDoc = new XmlDoc();
                    // The path joins the shared data folder with the console configuration file
                    // name. On a failed load the method returns before the array is assigned.
                    if (!xmlDoc.Load(Path.Combine(AcCommon.SharedInstance.DataPath, AcCommon.SharedInstance.FileNameAdminConsoleConfig)))
                    {
                        return (false);
                    }

					szKeywordString = string.Empty;
                    if (!xmlDoc.GetText("IPEasy/AdjustModelName", ref szKeywordString))
                        return (false);
                    // After GetKeywordString, the quote and space removal and the split turn text
                    // such as "A", "B C" into A,BC and then into {"A","BC"}. Spaces inside a name
                    // go too. Empty text yields one empty element, and a trailing comma adds a
                    // trailing empty element.
                    szKeywordString = xmlDoc.GetKeywordString("Keywords=", szKeywordString);

                    szKeywordString = szKeywordString.Replace("\"", string.Empty);
                    szKeywordString = szKeywordString.Replace(" ", string.Empty);
                    
                    char[] chSeparator = {','};
                    m_adjustDetectedModelNameArry = szKeywordString.Split(chSeparator);
                }
                return (true);
            }
            catch (Exception ex)
            {
                // The exception text goes to the shared application log; the caller sees only
                // false.
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                return (false);
            }
        }
    }
}
