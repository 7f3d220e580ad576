using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace DRAROTEC.Media.Imaging
{
	public class WIADevice : INotifyPropertyChanged
	{
		public const int ADJUST_TO_FOTO_RESOLUTION_1080 = 1080;

		// enum define the value of the wia device property ids we are interested
		// here. This is only a subset of what is available. Check the WIA docs
		// for more info
		public enum WiaDeviceProperties
		{
			/// <summary>
			/// These values are WIA device property IDs that GetSelectedDeviceProperties matches
			/// against Property.PropertyID.
			/// </summary>
			DeviceInfoDevName = 7,
			DeviceInfoVendDesc = 3,
			DeviceInfoDevDesc = 4,
			DeviceInfoWiaVersion = 14,
			DeviceInfoDriverVersion = 15
		}

		// Error codes that we need to deal with in the code
		public enum WiaErrorCodes : uint
		{
			/// <summary>
			/// Kept as uint because these HRESULTs are above int.MaxValue; COMException.ErrorCode
			/// is an int, so it is cast to uint before comparing, e.g. 0x80210005 would be negative
			/// as an int.
			/// </summary>
			COM_E_FAIL = 0x80004005,
			ERROR_GEN_FAILURE = 0x8007001f,
			WIA_ERROR_OFFLINE = 0x80210005,
			WIA_ERROR_GENERAL_ERROR = 0x80210001,
			WIA_ERROR_BUSY = 0x80210006,
			WIA_ERROR_USER_INTERVENTION = 0x80210008,
			WIA_ERROR_ITEM_DELETED = 0x80210009,
			WIA_ERROR_DEVICE_COMMUNICATION = 0x8021000a,
			WIA_ERROR_INCORRECT_HARDWARE_SETTING = 0x8021000c,
			WIA_ERROR_DEVICE_LOCKED = 0x8021000d,
			WIA_ERROR_INVALID_DRIVER_RESPONSE = 0x8021000f,
			WIA_ERROR_EXCEPTION_IN_DRIVER = 0x8021000e,
			WIA_S_NO_DEVICE_AVAILABLE = 0x80210015,
			WIA_DIALOG_CANCEL = 0x80210064
		}

		// Various item properties we are interested in reading. Check the WIA docs
		// for more available properties
		public enum WiaItemProperties
		{
			/// <summary>
			/// WIA item property IDs that are compared with Property.PropertyID while walking an
			/// item's properties.
			/// </summary>
			WIA_IPA_ITEM_NAME = 4098,
			WIA_IPA_ITEM_FLAGS = 4101,
			WIA_IPA_ACCESS_RIGHTS = 4102,
			WIA_IPA_PREFERRED_FORMAT = 4105,
			WIA_IPA_FORMAT = 4106,
			WIA_IPA_ITEMS_STORED = 4127,
			WIA_IPA_FULL_ITEM_NAME = 4099
		}

		// Check the WIA docs for other available property names for the image
		public class WiaImageFilePropertyNames
		{
			public const string wiaIFDDateTime = "DateTime";
			public const string wiaExifDtOrig = "ExifDTOrig";

		}

		// Framework does not yet have this property available as flag
		public enum WiaPropertyAccessFlags
		{
			WIA_PROP_READ = 0x00000001,
			WIA_PROP_NONE = 0x00000008,
			WIA_PROP_LIST = 0x00000020
		}

		public class WiaFormatID
		{
			public const string wiaFormatUndefined = "{B96B3CA9-0728-11D3-9D7B-0000F81EF32E}";
		}

		// Framework does not yet have this property available as Item flag
		public enum WiaItemAccessFlags
		{
			WIA_ITEM_READ = 0x00000001,
			WIA_ITEM_CAN_BE_DELETED = 0x00000080,
		}

		// Framework does not yet have this property available
		public enum WiaImageFilePropertyIds
		{
			WIA_IFP_IFD_DATE_TIME = 306,
			WIA_IFP_EXIF_DATE_ORIG = 36867
		}

		private WIA.WiaDeviceType m_DeviceType = WIA.WiaDeviceType.UnspecifiedDeviceType;

		private WIA.Device m_SelectedDevice = null;

		private string m_DeviceID;

		private string m_DeviceName;
		private string m_DeviceDescr;
		private string m_DeviceManufacturer;
		private string m_DeviceWIAVersion;
		private string m_DeviceDriverVersion;

		private int m_iNumImmaginiDaTrasferire = 0;
		// Collection of images we have found on the device
		public ObservableCollection<WIA.Item> m_ImmaginiDaTrasferire = null;

		// Message that will be set from various error handling code
		private string m_strResMsg;
		private bool m_bError = false;

		private string m_strImageTransferInfo = string.Empty;

		private ObservableCollection<ImageData> m_ImmaginiTrasferite = null;

		private bool m_bIsNewDeviceConnected = false;
		private bool m_bIsSearching = false;
		private bool m_bIsTransferring = false;
		private int m_iProgressPerc = 0;

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string strPropName)
		{
			// The handler is copied first so that a subscriber leaving between the null check and
			// the call cannot cause a null call.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(strPropName));
			}
		}

		public WIADevice()
		{
			// Reset creates both image collections, so they are never null after construction.
			this.Reset();
		}

		public int NumImmaginiDaTrasferire
		{
			get { return m_iNumImmaginiDaTrasferire; }
			set { m_iNumImmaginiDaTrasferire = value; }
		}

		public bool HaImmaginiDaTrasferire
		{
			get { return this.NumImmaginiDaTrasferire > 0; }
		}

		// Collection of images we have found on the device
		public ObservableCollection<WIA.Item> ImmaginiDaTrasferire
		{
			get { return m_ImmaginiDaTrasferire; }
		}

		public string ImageTransferInfo
		{
			get { return m_strImageTransferInfo; }
			set
			{
				if (m_strImageTransferInfo != value)
				{
					m_strImageTransferInfo = value;
					OnPropertyChanged("ImageTransferInfo");
				}
			}
		}

		// Message that will be set from various error handling code
		public string Message
		{
			get { return m_strResMsg; }
			set
			{
				if (m_strResMsg != value)
				{
					m_strResMsg = value;
					OnPropertyChanged("Message");
				}
			}
		}

		public bool Error
		{
			get { return m_bError; }
			set { m_bError = value; }
		}

		/// <summary>
		/// Immagini trasferite dalla fotocamera
		/// </summary>
		public ObservableCollection<ImageData> ImmaginiTrasferite
		{
			get { return m_ImmaginiTrasferite; }
			set
			{
				m_ImmaginiTrasferite = value;
				OnPropertyChanged("ImmaginiTrasferite");
			}
		}
		public bool HaImmaginiTrasferite
		{
			// This is derived from the collection count; the setter exists only to raise
			// notifications for both related properties.
			get { return this.ImmaginiTrasferite.Count > 0; }
			set
			{
				OnPropertyChanged("HaImmaginiTrasferite");
				OnPropertyChanged("NonHaImmaginiTrasferite");
			}
		}
		public bool NonHaImmaginiTrasferite
		{
			get { return !this.HaImmaginiTrasferite; }
		}

		/// <summary>
		/// Nuova fotocamera o dispositivo wia pronto per effettuare una nuova connessione
		/// </summary>
		public bool IsNewDeviceReadyToConnect
		{
			get;
			set;
		}
		/// <summary>
		/// Nuova fotocamera o dispositivo wia connesso
		/// </summary>
		public bool IsNewDeviceConnected
		{
			get { return m_bIsNewDeviceConnected; }
			set
			{
				m_bIsNewDeviceConnected = value;
				if (m_bIsNewDeviceConnected)
				{
					this.Reset();
					// Reset() ends by assigning false to this same property, which clears the
					// field, so the connected state has to be restored after the reset.
					m_bIsNewDeviceConnected = true;

				}
			}
		}

		public bool IsWIADeviceReady
		{
			get { return m_SelectedDevice != null; }
			// The value is ignored; readiness depends only on SelectedDevice being non-null.
			set { OnPropertyChanged("IsWIADeviceReady"); }
		}

		/// <summary>
		/// Ricerca immagini da trasferire in corso
		/// </summary>
		public bool IsSearching
		{
			get { return m_bIsSearching; }
			set
			{
				// The text is only built on the change from searching to not searching with images
				// found, e.g. 12 images gives "(12 foto)".
				if (m_bIsSearching && !value && this.HaImmaginiDaTrasferire)
				{
					if (m_iNumImmaginiDaTrasferire > 0)
					{
						StringBuilder numFoto = new StringBuilder();
						numFoto.Append("(").Append(m_iNumImmaginiDaTrasferire.ToString()).Append(" foto)");
						this.ImageTransferInfo = numFoto.ToString();
					}
					else
						this.ImageTransferInfo = string.Empty;
				}

				m_bIsSearching = value;
				OnPropertyChanged("IsSearching");
			}
		}
		/// <summary>
		/// Trasferimento immagini in corso
		/// </summary>
		public bool IsTransferring
		{
			get { return m_bIsTransferring; }
			set
			{
				// The partial count is shown only when a transfer stops before every found image
				// was copied, e.g. 3 of 10 gives "(3 foto su 10)".
				if (m_bIsTransferring && !value && this.HaImmaginiTrasferite
						&& this.ImmaginiTrasferite.Count < this.NumImmaginiDaTrasferire)
				{
					StringBuilder numFotoTrasf = new StringBuilder();
					numFotoTrasf.Append("(").Append(this.ImmaginiTrasferite.Count.ToString()).Append(" foto su ")
						.Append(this.NumImmaginiDaTrasferire.ToString()).Append(")");
					this.ImageTransferInfo = numFotoTrasf.ToString();
				}

				m_bIsTransferring = value;
				OnPropertyChanged("IsTransferring");
			}
		}
		public int ProgressPerc
		{
			get { return m_iProgressPerc; }
			set
			{
				if (m_iProgressPerc != value)
				{
					// The double and text forms are derived from this value, so they are notified
					// together.
					m_iProgressPerc = value;
					OnPropertyChanged("ProgressPerc");
					OnPropertyChanged("ProgressPercToDouble");
					OnPropertyChanged("ProgressPercText");
				}
			}
		}
		public double ProgressPercToDouble
		{
			get { return m_iProgressPerc; }
		}
		public string ProgressPercText
		{
			get
			{
				StringBuilder progressPercText = new StringBuilder();
				// Zero or less gives an empty string, e.g. 45 gives "45 %".
				if (ProgressPerc > 0)
					progressPercText.Append(ProgressPerc.ToString()).Append(" %");
				return progressPercText.ToString();
			}
		}


		public WIA.Device SelectedDevice
		{
			get { return m_SelectedDevice; }
			set
			{
				m_SelectedDevice = value;
				OnPropertyChanged("IsWIADeviceReady");
			}
		}
		public WIA.WiaDeviceType DeviceType
		{
			get { return m_DeviceType; }
			set { m_DeviceType = value; }
		}
		public string DeviceID
		{
			get { return m_DeviceID; }
			set { m_DeviceID = value; }
		}
		public string DeviceInfo
		{
			get
			{
				string deviceInfo = DeviceName;
				// Example: name "X" and maker "Y" give "X (Y)". With no maker, the result is the
				// name alone.
				if (DeviceManufacturer.Length > 0)
					deviceInfo += " (" + DeviceManufacturer + ")";
				return deviceInfo;
			}
		}
		public string DeviceName
		{
			get { return m_DeviceName; }
			set
			{
				m_DeviceName = value;
				OnPropertyChanged("DeviceName");
				OnPropertyChanged("DeviceInfo");
			}
		}
		public string DeviceManufacturer
		{
			get { return m_DeviceManufacturer; }
			set
			{
				m_DeviceManufacturer = value;
				OnPropertyChanged("DeviceManufacturer");
				OnPropertyChanged("DeviceInfo");
			}
		}
		public string DeviceDescr
		{
			get { return m_DeviceDescr; }
			set
			{
				m_DeviceDescr = value;
				OnPropertyChanged("DeviceDescr");
				OnPropertyChanged("DeviceInfo");
			}
		}
		public string DeviceWIAVersion
		{
			get { return m_DeviceWIAVersion; }
			set { m_DeviceWIAVersion = value; }
		}
		public string DeviceDriverVersion
		{
			get { return m_DeviceDriverVersion; }
			set { m_DeviceDriverVersion = value; }
		}



		public void Reset()
		{
			this.ResetWIADevice();
			this.ResetImmaginiDaTrasferire();
			// The existing collection is cleared instead of replaced, so bindings that hold it
			// keep seeing the same instance.
			if (m_ImmaginiTrasferite == null)
				m_ImmaginiTrasferite = new ObservableCollection<ImageData>();
			else
				m_ImmaginiTrasferite.Clear();

			this.NumImmaginiDaTrasferire = 0;
			// The value is ignored; the assignment only raises change notifications for
			// HaImmaginiTrasferite and NonHaImmaginiTrasferite.
			this.HaImmaginiTrasferite = false;
			this.Message = Media.Imaging.Properties.Resources.APPSTR_DEFAULT_STATE_WIADEVICE;
			this.ImageTransferInfo = string.Empty;
			this.Error = false;

			this.IsNewDeviceConnected = false;
			this.IsNewDeviceReadyToConnect = false;


		}
		public void ResetWIADevice()
		{
			if (this.SelectedDevice != null)
			{
				try
				{
					// ArgumentException means the object is not a COM object, and it is ignored so
					// the device is cleared anyway.
					Marshal.ReleaseComObject(this.SelectedDevice);
				}
				catch (ArgumentException)
				{ }
				this.SelectedDevice = null;
			}


			this.DeviceType = WIA.WiaDeviceType.CameraDeviceType;
			this.DeviceID = string.Empty;

			// Empty strings, not null, keep DeviceInfo from failing on DeviceManufacturer.Length.
			this.DeviceName = string.Empty;
			this.DeviceDescr = string.Empty;
			this.DeviceManufacturer = string.Empty;
		}
		public void ResetImmaginiDaTrasferire()
		{
			if (m_ImmaginiDaTrasferire != null)
			{
				// Releasing stops at the first failure, but the collection is cleared either way.
				foreach (WIA.Item itemImgDaTrasf in m_ImmaginiDaTrasferire)
				{
					if (itemImgDaTrasf != null)
					{
						try
						{
							// Release COM object for garbage collection  
							// If we already have a device, then clean house
							// before processing the device again
							Marshal.ReleaseComObject(itemImgDaTrasf);
						}
						catch (ArgumentException)
						{
							// Sometimes this happens. It's probably due to 
							// the delay in processing after disconnection.
							break;
						}
					}
				}

				// Clean our collection of files we have discovered during this time
				m_ImmaginiDaTrasferire.Clear();
			}
			else
				m_ImmaginiDaTrasferire = new ObservableCollection<WIA.Item>();
		}


		public void GetSelectedDeviceProperties()
		{
			// Check us out - Make sure the device is still connected
			if (!this.IsWIADeviceReady)
				return;

			// Enumerate properties
			foreach (WIA.Property prop in this.SelectedDevice.Properties)
			{
				switch (prop.PropertyID)
				{
					case (int)WiaDeviceProperties.DeviceInfoVendDesc:
						DeviceManufacturer = prop.get_Value().ToString();
						break;
					case (int)WiaDeviceProperties.DeviceInfoDevDesc:
						DeviceDescr = prop.get_Value().ToString();
						break;
					case (int)WiaDeviceProperties.DeviceInfoDevName:
						DeviceName = prop.get_Value().ToString();
						break;
					case (int)WiaDeviceProperties.DeviceInfoWiaVersion:
						DeviceWIAVersion = prop.get_Value().ToString();
						break;
					case (int)WiaDeviceProperties.DeviceInfoDriverVersion:
						DeviceDriverVersion = prop.get_Value().ToString();
						break;
				}

				try
				{
					// Release COM object for garbage collection
					// Even though a foreach cleans it up, 
					// I believe it is good practice to handle it
					Marshal.ReleaseComObject(prop);
				}
				catch (ArgumentException)
				{
					// A failed release ends the scan, so properties after that point are not read.
					return;
				}
			}
		}
		public void GetSelectedDeviceCommands()
		{
			// Check us out - Make sure the device is still connected
			if (!this.IsWIADeviceReady)
				return;

			// Enumerate commands -- just interested to see what all is available
			foreach (WIA.DeviceCommand command in this.SelectedDevice.Commands)
			{
				try
				{
					// Release COM object for garbage collection
					// Even though a foreach cleans it up, 
					// I believe it is good practice to handle it
					Marshal.ReleaseComObject(command);
				}
				catch (ArgumentException)
				{
					return;
				}
			}
		}
		// Check the device for new items
		public void SearchImmaginiDaTrasferire()
		{
			// Going from true to false is what makes the IsSearching setter publish the count, so
			// searching must be flagged true first. SelectedDevice must be non-null here.
			this.IsSearching = true;

			this.ReadItemsToTransfer(this.SelectedDevice.Items);
			// The count must be stored before IsSearching goes false, because that setter reads it
			// to build the "(n foto)" text.
			this.NumImmaginiDaTrasferire = this.ImmaginiDaTrasferire.Count;

			this.IsSearching = false;

		}
		// Use recursion to loop thru the entire structure and all sub structures
		private void ReadItemsToTransfer(WIA.Items wiaItems)
		{
			try
			{
				foreach (WIA.Item item in wiaItems)
				{
					bool bPropIsImageAndCanTransfer = false;
					ReadItemToTransfer(item, out bPropIsImageAndCanTransfer);
					// Error is set by a null item, a failed release or a nested COM failure; it
					// stops this level, and the caller's level stops too.
					if (this.Error) break;

					if (bPropIsImageAndCanTransfer)
						m_ImmaginiDaTrasferire.Add(item);
					else
					{
						try
						{
							Marshal.ReleaseComObject(item);
						}
						catch (ArgumentException)
						{
							// Only one occurence presently, but 
							// the existing design raises and argument exceptyion
							break;
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException comexc)
			{
				this.SetCOMError(comexc);
			}
		}
		// Sets Error and Message for a COM error of the device, whose connection is dropped.
		private void SetCOMError(System.Runtime.InteropServices.COMException comexc)
		{
			// ResetWIADevice clears SelectedDevice, so IsWIADeviceReady turns false and the
			// screen waits for a reconnect.
			this.Error = true;

			// Reset and wait for a reconnect -- we are disconnected
			this.ResetWIADevice();

			// The disconnection text is appended to the current message, while the other cases
			// replace it.
			if (IsDeviceDisconnectedCOMError(comexc))
				Message += Media.Imaging.Properties.Resources.USRMSGTXT_WIADEVICE_DISCONNECTED;
			else if (IsUnknownCOMError(comexc))
			{
				Message = Media.Imaging.Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
				Message += Media.Imaging.Properties.Resources.USRMSGTXT_WIADEVICE_COM_E_FAIL_DETT;
			}
			else if (IsWIADriverCOMError(comexc))
			{
				Message = Media.Imaging.Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
				Message += Media.Imaging.Properties.Resources.USRMSGTXT_WIADEVICE_DRIVER_ERROR;
			}
			else
			{
				Message = Media.Imaging.Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
				// Unknown - Display it
				Message += comexc.Message;
			}
		}
		private void ReadItemToTransfer(WIA.Item wiaItem, out bool bIsImageAndCanTransfer)
		{
			bIsImageAndCanTransfer = false;

			if (wiaItem == null)
			{
				this.Error = true;
				return;
			}

			// Enum Propeties
			foreach (WIA.Property prop in wiaItem.Properties)
			{
				// Test for PROPERTIES that we are interested in
				// For this we will read the name of the property
				// and the type of the item (which file type it is)

				switch (prop.PropertyID)
				{
					// WIA_IPA_ACCESS_RIGHTS - signifies access rights
					case (int)WiaItemProperties.WIA_IPA_ACCESS_RIGHTS:
						{
							int ACCESS_RIGHTS = (int)prop.get_Value();
							if (!this.CanReadItem(ACCESS_RIGHTS))
								bIsImageAndCanTransfer = false;
							break;
						}

					// WIA_IPA_ITEM_FLAGS - signifies various information about this item
					case (int)WiaItemProperties.WIA_IPA_ITEM_FLAGS:
						{
							// If the Name property was an item, let us read! We must also make
							// sure it is actually an image item. Without this condition, we could
							// attempt to read an item that was a folder, or some other type of item
							WIA.WiaItemFlag ITEM_FLAGS = (WIA.WiaItemFlag)prop.get_Value();

							// Must be image and must be capable of being transfered
							if (ItemIsImage(ITEM_FLAGS) && CanTransferItemImage(ITEM_FLAGS))
								bIsImageAndCanTransfer = true;
							else if (ItemIsFolder(ITEM_FLAGS))
							{
								if (wiaItem.Items.Count > 0)
								{
									// Children of folders and storages are added to the same
									// collection, so the result is a flat list of images from
									// every level.
									this.ReadItemsToTransfer(wiaItem.Items);
								}
							}
							break;
						}

				}

				try
				{
					// Release COM object for garbage collection
					// Even though a foreach cleans it up, 
					// I believe it is good practice to handle it
					Marshal.ReleaseComObject(prop);
				}
				catch (ArgumentException)
				{
					this.Error = true;
				}

				if (this.Error) return;
			}

		}

		// Transfers one image found by the scan and adds it to ImmaginiTrasferite
		public void TransferImageItem(WIA.Item wiaItem)
		{
			try
			{
				// The camera's own format keeps the file as it is stored, EXIF included.
				WIA.ImageFile wiaImage = (WIA.ImageFile)wiaItem.Transfer(WiaFormatID.wiaFormatUndefined);
				bool bRes;
				ImageData imgData = ImageManager.CreateImageData((byte[])wiaImage.FileData.get_BinaryData(), out bRes, ADJUST_TO_FOTO_RESOLUTION_1080);

				// DeleteItems matches this ID, so chosen transferred images can be deleted from the camera.
				imgData.FullItemName = wiaItem.ItemID;
				imgData.DateTimeTaken = ImageManager.GetDateTimeTaken(wiaImage);

				foreach (WIA.Property prop in wiaItem.Properties)
				{
					switch (prop.PropertyID)
					{
						case (int)WiaItemProperties.WIA_IPA_ITEM_NAME:
							imgData.ItemDescr = prop.get_Value().ToString();
							break;
						case (int)WiaItemProperties.WIA_IPA_ACCESS_RIGHTS:
							imgData.IsItemDeletable = this.CanDeleteItem((int)prop.get_Value());
							break;
					}
				}

				this.ImmaginiTrasferite.Add(imgData);
			}
			catch (System.Runtime.InteropServices.COMException comexc)
			{
				this.SetCOMError(comexc);
			}
			catch (ImageManagerException imgexc)
			{
				this.Error = true;
				this.Message = imgexc.UserMessage;
			}
		}

		public void DeleteItems(string[] ItemsIDToDel)
		{
			// SelectedDevice must be non-null here. Items are matched by their WIA ItemID.
			this.DeleteItems(this.SelectedDevice.Items, ItemsIDToDel);
		}

		// Use recursion to loop thru the entire structure and all sub structures
		public void DeleteItems(WIA.Items wiaItems, string[] ItemsIDToDel)
		{
			try
			{
				for (var i = 1; i <= wiaItems.Count; i++)
				{
					// Once every requested ID has been deleted, the rest of this level is not
					// scanned.
					if (ItemsIDToDel.Length == 0)
						break;   // Esce

					bool bPropIsInItemsToDelIsImageAndCanDelete = false;
					ReadItemToDelete(wiaItems[i], out bPropIsInItemsToDelIsImageAndCanDelete, ItemsIDToDel);
					if (this.Error) break;

					if (bPropIsInItemsToDelIsImageAndCanDelete == true)
					{
						// Cancella l'immagine

						List<string> lstRemAll = new List<string>(ItemsIDToDel);
						// The ID is read and dropped from the list before Remove, because after
						// removal index i refers to a different item.
						lstRemAll.Remove(wiaItems[i].ItemID);
						ItemsIDToDel = lstRemAll.ToArray();
						wiaItems.Remove(i);
						// The WIA collection is 1-based and closes the gap after Remove, so the
						// next item moves into index i; stepping back keeps it from being skipped.
						i--;
					}
				}
			}
			catch (System.Runtime.InteropServices.COMException comexc)
			{
				// Same handling as the search: the device is dropped and the message picks the
				// user text from the error code.
				this.SetCOMError(comexc);
			}
		}
		public void ReadItemToDelete(WIA.Item wiaItem, out bool bIsInItemsToDelIsImageAndCanDelete, string[] ItemsIDToDel)
		{
			bIsInItemsToDelIsImageAndCanDelete = false;   // Impostare "true" solo per l'elemento da eliminare

			if (wiaItem == null)
			{
				this.Error = true;
				return;
			}

			// Enum Propeties
			foreach (WIA.Property prop in wiaItem.Properties)
			{
				// Folders are searched recursively for the items to delete
				if (prop.PropertyID == (int)WiaItemProperties.WIA_IPA_ITEM_FLAGS)
				{
					WIA.WiaItemFlag FOLDER_FLAGS = (WIA.WiaItemFlag)prop.get_Value();
					// Folders are searched from inside the property loop, as soon as the
					// item-flags property comes up.
					if (ItemIsFolder(FOLDER_FLAGS) && wiaItem.Items.Count > 0)
					{
						this.DeleteItems(wiaItem.Items, ItemsIDToDel);
					}
				}

				// Test for PROPERTIES that we are interested in
				// For this we will read the name of the property
				// and the type of the item (which file type it is)

				// Cerca nell'elenco dei file da eliminare se è presente l'id
				if (ItemsIDToDel.Contains(wiaItem.ItemID))
				{

					// Is this an item we wish to delete (image)
					switch (prop.PropertyID)
					{
						// WIA_IPA_ACCESS_RIGHTS - signifies access rights
						case (int)WiaItemProperties.WIA_IPA_ACCESS_RIGHTS:
							{
								int ACCESS_RIGHTS = (int)prop.get_Value();

								if (!this.CanDeleteItem(ACCESS_RIGHTS)) bIsInItemsToDelIsImageAndCanDelete = false;
								break;
							}

						// WIA_IPA_ITEM_FLAGS - signifies various information about this item
						case (int)WiaItemProperties.WIA_IPA_ITEM_FLAGS:
							{
								WIA.WiaItemFlag ITEM_FLAGS = (WIA.WiaItemFlag)prop.get_Value();

								// Must be image and must be capable of being transfered
								if (ItemIsImage(ITEM_FLAGS) && CanTransferItemImage(ITEM_FLAGS))
									bIsInItemsToDelIsImageAndCanDelete = true;
								break;
							}

					}
				}

				try
				{
					// Release COM object for garbage collection
					// Even though a foreach cleans it up, 
					// I believe it is good practice to handle it
					Marshal.ReleaseComObject(prop);
				}
				catch (ArgumentException)
				{
					this.Error = true;
				}

				if (this.Error) return;
			}

		}

		private bool ItemIsRoot(WIA.WiaItemFlag ItemFlags)
		{
			return (ItemFlags & WIA.WiaItemFlag.RootItemFlag) != 0;
		}
		private bool ItemIsFolder(WIA.WiaItemFlag ItemFlags)
		{
			// A storage item counts as a folder, so memory cards are searched as well.
			return (ItemFlags & (WIA.WiaItemFlag.FolderItemFlag | WIA.WiaItemFlag.StorageItemFlag)) != 0;
		}
		private bool ItemIsDevice(WIA.WiaItemFlag ItemFlags)
		{
			return (ItemFlags & WIA.WiaItemFlag.DeviceItemFlag) != 0;
		}
		public bool ItemIsImage(WIA.WiaItemFlag ItemFlags)
		{
			// Any file item counts as an image, not only items flagged as images.
			return (ItemFlags & (WIA.WiaItemFlag.ImageItemFlag | WIA.WiaItemFlag.FileItemFlag)) != 0;
		}
		public bool CanTransferItemImage(WIA.WiaItemFlag ItemFlags)
		{
			// The transfer flag is also what lets an item be chosen for deletion.
			return (ItemFlags & WIA.WiaItemFlag.TransferItemFlag) != 0;
		}
		public bool CanReadItem(int iAccessRights)
		{
			// Example: access rights 0x81 have both the read bit 0x01 and the delete bit 0x80 set.
			return (iAccessRights & (int)WiaItemAccessFlags.WIA_ITEM_READ) != 0;
		}
		public bool CanDeleteItem(int iAccessRights)
		{
			return (iAccessRights & (int)WiaItemAccessFlags.WIA_ITEM_CAN_BE_DELETED) != 0;
		}
		public bool IsWIACommonDialogResult(System.Runtime.InteropServices.COMException comexc)
		{
			// These are the codes the WIA device dialog returns when no device is present or the
			// user cancels.
			return (
					((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_S_NO_DEVICE_AVAILABLE)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_DIALOG_CANCEL)
				   );
		}
		public bool IsDeviceDisconnectedCOMError(System.Runtime.InteropServices.COMException comexc)
		{
			// All of these codes are treated as a lost or unavailable device and reported with the
			// disconnection message.
			return (
					((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_OFFLINE)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_DEVICE_COMMUNICATION)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_DEVICE_LOCKED)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_BUSY)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_ITEM_DELETED)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_USER_INTERVENTION)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.ERROR_GEN_FAILURE)
				   );
		}// Device disconnected
		public bool IsUnknownCOMError(System.Runtime.InteropServices.COMException comexc)
		{
			return (
					((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_GENERAL_ERROR)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.COM_E_FAIL)
				   );
		}
		public bool IsWIADriverCOMError(System.Runtime.InteropServices.COMException comexc)
		{
			return (
					((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_EXCEPTION_IN_DRIVER)
				   || ((uint)comexc.ErrorCode == (uint)WIADevice.WiaErrorCodes.WIA_ERROR_INVALID_DRIVER_RESPONSE)
				   );
		}







	}

}
