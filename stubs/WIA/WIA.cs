// Stand-in for WIA, the Windows camera library (a COM device library), which this machine lacks.
// It holds only the types and members that DRAROTEC.Media.Imaging calls. No camera is attached to
// it: DeviceManager lists no device and raises no event. ImageFile reads a file's EXIF dates with
// MetadataExtractor.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        CameraDeviceType = 2
    }

    /// <summary>
    /// The bits of the WIA_IPA_ITEM_FLAGS item property.
    /// </summary>
    public enum WiaItemFlag
    {
        ImageItemFlag = 0x1,
        FileItemFlag = 0x2,
        FolderItemFlag = 0x4,
        RootItemFlag = 0x8,
        DeviceItemFlag = 0x40,
        StorageItemFlag = 0x1000,
        TransferItemFlag = 0x2000
    }

    public delegate void DeviceManagerEventHandler(string EventID, string DeviceID, string ItemID);

    public class DeviceManager
    {
        public List<IDeviceInfo> DeviceInfos { get; } = new List<IDeviceInfo>();

        // No device is ever attached to the stand-in, so a registered event never fires.
#pragma warning disable 67
        public event DeviceManagerEventHandler OnEvent;
#pragma warning restore 67

        public void RegisterEvent(string EventID, string DeviceID)
        {
        }
    }

    public interface IDeviceInfo
    {
        WiaDeviceType Type { get; }
        string DeviceID { get; }
        Device Connect();
    }

    public class Device
    {
        public string DeviceID { get; } = string.Empty;
        public Properties Properties { get; } = new Properties();
        public List<DeviceCommand> Commands { get; } = new List<DeviceCommand>();
        public Items Items { get; } = new Items();
    }

    public class DeviceCommand
    {
    }

    public class CommonDialogClass
    {
        public Device ShowSelectDevice(WiaDeviceType DeviceType, bool AlwaysSelectDevice, bool CancelError)
        {
            // WIA_S_NO_DEVICE_AVAILABLE: the stand-in has no device to choose.
            throw new COMException("No WIA device is available.", unchecked((int)0x80210015));
        }
    }

    public class Item
    {
        public string ItemID { get; } = string.Empty;
        public Properties Properties { get; } = new Properties();
        public Items Items { get; } = new Items();

        public object Transfer(string FormatID)
        {
            // WIA_ERROR_OFFLINE: no camera is attached to transfer from.
            throw new COMException("The WIA device is offline.", unchecked((int)0x80210005));
        }
    }

    /// <summary>
    /// Items are numbered from 1, as in WIA.
    /// </summary>
    public class Items : IEnumerable
    {
        private readonly List<Item> m_Items = new List<Item>();

        public int Count { get { return m_Items.Count; } }

        public Item this[int Index] { get { return m_Items[Index - 1]; } }

        public void Remove(int Index)
        {
            m_Items.RemoveAt(Index - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
    }

    public class Property
    {
        private readonly object m_Value;

        public Property(int iPropertyID, string strName, object Value)
        {
            PropertyID = iPropertyID;
            Name = strName;
            m_Value = Value;
        }

        public int PropertyID { get; }
        public string Name { get; }

        public object get_Value()
        {
            return m_Value;
        }
    }

    public class Properties : IEnumerable
    {
        private readonly List<Property> m_Properties = new List<Property>();

        public Property this[string Name] { get { return m_Properties.First(prop => prop.Name == Name); } }

        public bool Exists(string Name)
        {
            return m_Properties.Any(prop => prop.Name == Name);
        }

        public void Add(Property prop)
        {
            m_Properties.Add(prop);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Properties.GetEnumerator();
        }
    }

    public class Vector
    {
        private readonly byte[] m_BinaryData;

        public Vector(byte[] BinaryData)
        {
            m_BinaryData = BinaryData;
        }

        public object get_BinaryData()
        {
            return m_BinaryData;
        }
    }

    public class ImageFile
    {
        public Properties Properties { get; } = new Properties();
        public Vector FileData { get; private set; }

        /// <summary>
        /// Unlike WIA's ImageFile, whose Properties lists the image's many properties, this adds
        /// only DateTime and ExifDTOrig, each only when MetadataExtractor finds the tag; asking for
        /// any other name fails.
        /// </summary>
        public void LoadFile(string Filename)
        {
            FileData = new Vector(File.ReadAllBytes(Filename));
            IReadOnlyList<MetadataExtractor.Directory> lstDirectories = ImageMetadataReader.ReadMetadata(Filename);
            AddExifProperty(lstDirectories.OfType<ExifIfd0Directory>().FirstOrDefault(), ExifDirectoryBase.TagDateTime, "DateTime");
            AddExifProperty(lstDirectories.OfType<ExifSubIfdDirectory>().FirstOrDefault(), ExifDirectoryBase.TagDateTimeOriginal, "ExifDTOrig");
        }

        private void AddExifProperty(ExifDirectoryBase dirExif, int iTag, string strName)
        {
            if (dirExif != null && dirExif.ContainsTag(iTag))
            {
                Properties.Add(new Property(iTag, strName, dirExif.GetString(iTag)));
            }
        }
    }
}
