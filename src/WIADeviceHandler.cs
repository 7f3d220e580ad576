/*
 * Finds a WIA camera, connects to it and copies its images in the background, with all state kept
 * on a WIADevice. Connect and disconnect events from the WIA DeviceManager drive it: a connect
 * event stores the device ID and queues SelectWIADevice on the WPF dispatcher. SelectWIADevice
 * either reconnects that device or lets the user choose one in a dialog. When the device is new,
 * ready and error-free, it starts the BackgroundWorker. LoadAsync searches for images and
 * transfers them one at a time, reporting a running count. LoadCompleted restores the cursor, sets
 * the final message and calls the optional caller callback.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using WIA;

namespace DRAROTEC.Media.Imaging
	{
	public partial class WIADeviceHandler
		{
		#region public --------------------------------------------------------------
		/// <summary>
		/// Receives HaImmaginiTrasferite at the end of a load, which is true when at least one
		/// image was transferred.
		/// </summary>
		public delegate void LoadCompletedCallback( bool bLoadOk );

		/// <summary>
		/// MemoryFailPoint takes megabytes, so 64 MB must be available before each single image
		/// transfer.
		/// </summary>
		public const int RAM_SIZE_TO_CHECK_FOR_TRANSFERIMAGE = 4 * 16;

		public WIADeviceHandler( )
			{
			Init( );
			}

		/// <summary>
		/// Without a callback, LoadCompleted finishes without notifying anyone.
		/// </summary>
		public WIADeviceHandler( LoadCompletedCallback TheCallerCallBack )
			{
			Init( );

			//Associa alla proprietà il delegate definito nel chiamante
			LoadCompletedCallerCallBack = TheCallerCallBack;
			}

		public WIADevice CameraDevice
			{
			get
				{
				return m_Device;
				}
			set
				{
				m_Device = value;
				}
			}

		/// <summary>
		/// Exposed so callers can request cancellation, which LoadAsync checks before each image.
		/// </summary>
		public BackgroundWorker LoadBgndWrkr
			{
			get
				{
				return this.m_LoadBgndWrkr;
				}
			}

		/// <summary>
		/// Event Handler del WiaEvent esposto dal DeviceManager.
		/// </summary>
		public void devManager_OnEvent(string eventID, string deviceID, string itemID)
			{
			//Device connected
			if (eventID == "{A28BBADE-64B6-11D2-A231-00C04FA31809}")
				{
				// The device is reset before the new ID is stored, so state from a previous camera
				// does not carry over.
				this.CameraDevice.Reset( );

				//Reset between MTP camera attach - detach is mandatory and oblige !
				System.Threading.Thread.Sleep(1000);

				this.CameraDevice.DeviceID = deviceID;
				this.CameraDevice.IsNewDeviceReadyToConnect = true;
				this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_CONNECTED;

				// Selection is deferred rather than run inside the WIA event.
				this.SelectWIADeviceAsync( );
				}
			//Device disconnected
			else if (eventID == "{143E4E83-6497-11D2-A231-00C04FA31809}")
				{
				// Events from other devices, or from a device that never became ready, are
				// ignored.
				if (deviceID == this.CameraDevice.DeviceID)
					{
					if (this.CameraDevice.IsWIADeviceReady)
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_DISCONNECTED1;
						this.CameraDevice.ResetWIADevice();
						// Pending transfer info is cleared only when images were found but none
						// had been copied yet.
						if ((this.CameraDevice.HaImmaginiTrasferite == false) && (this.CameraDevice.HaImmaginiDaTrasferire == true))
							{
							this.CameraDevice.ImageTransferInfo = String.Empty;
							}

						// A running load sees Error after its current transfer and leaves the
						// loop.
						if (m_LoadBgndWrkr.IsBusy == true)
							{
							this.CameraDevice.Error = true;
							}
						}
					}
				}
			}

		/// <summary>
		/// Select the WIA device to DSC use (simple dialog to user) or system change.
		/// </summary>
		private void SelectWIADeviceAsync( )
			{
			Action SelectDeviceAsync = delegate { this.SelectWIADevice(); };
			// Loaded priority runs the selection on the UI thread once pending layout work is
			// done, where the dialog and wait cursor can be used.
			Application.Current.Dispatcher.BeginInvoke(SelectDeviceAsync, DispatcherPriority.Loaded);
			}

		/// <summary>
		/// Select the WIA device to DSC use (simple dialog to user) or system change.
		/// </summary>
		public void SelectWIADevice( )
			{
			this.CameraDevice.IsNewDeviceConnected = false;

			try
				{
				// This branch is the connect-event path: it looks up the stored ID instead of
				// asking the user.
				if (this.CameraDevice.IsNewDeviceReadyToConnect == true && this.CameraDevice.IsWIADeviceReady == false)
					{
					foreach (IDeviceInfo info in this.m_wiaDevManager.DeviceInfos)
						{
						if (info != null)
							{
							if (info.Type == this.CameraDevice.DeviceType && info.DeviceID == this.CameraDevice.DeviceID)
								{
								this.CameraDevice.IsNewDeviceConnected = true;

								this.CameraDevice.SelectedDevice = info.Connect();
								this.CameraDevice.DeviceID = this.CameraDevice.SelectedDevice.DeviceID;

								// Each DeviceInfo is released whether or not it matched, including
								// the one that breaks the loop.
								Marshal.ReleaseComObject(info);
								break;
								}

							Marshal.ReleaseComObject(info);
							}
						}
					}
				else
					{
					if (this.m_wiaDevManager.DeviceInfos.Count > 0)
						{
						var devDialog = new CommonDialogClass();
						if (devDialog != null)
							{
							var devType = WiaDeviceType.CameraDeviceType;

							Device dev1 = null;
							// A cancelled or failed selection releases the dialog before the error is
							// handled below.
							try { dev1 = devDialog.ShowSelectDevice(devType, true, true); }
							catch { Marshal.ReleaseComObject(devDialog); throw; }
							// Choosing the device that is already selected leaves
							// IsNewDeviceConnected false, so no new load starts.
							if (dev1.DeviceID.Length > 0)
								{
								if (this.CameraDevice.SelectedDevice == null || this.CameraDevice.SelectedDevice.DeviceID != dev1.DeviceID)
									{
									this.CameraDevice.IsNewDeviceConnected = true;

									this.CameraDevice.SelectedDevice = dev1;
									this.CameraDevice.DeviceID = dev1.DeviceID;
									}
								}
							Marshal.ReleaseComObject(devDialog);
							}
						}
					else
						{
						this.CameraDevice.Message = Properties.Resources.APPSTR_NONE_WIADEVICE;
						}
					}

				if (this.CameraDevice.IsWIADeviceReady && this.CameraDevice.IsNewDeviceConnected)
					{
					this.CameraDevice.GetSelectedDeviceProperties();
					this.CameraDevice.Message = Properties.Resources.APPSTR_CONN_TO_WIADEVICE;
					}
				}
			catch (FileNotFoundException)
				{
				this.CameraDevice.Message = Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
				this.CameraDevice.Message += Properties.Resources.USRMSGTXT_WIADEVICE_NOTCONNECTED;
				}
			catch (ArgumentException ax)
				{
				this.CameraDevice.Error = true;
				this.CameraDevice.Message = Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
				this.CameraDevice.Message += ax.Message;
				}
			catch (COMException cx)
				{
				// Cancelling the dialog surfaces as a COMException; when it is recognised as a
				// dialog result, it is not treated as an error.
				bool isWIACommonDialogException = this.CameraDevice.IsWIACommonDialogResult(cx);
				if (!isWIACommonDialogException)
					{
					this.CameraDevice.Error = true;
					if (this.CameraDevice.IsDeviceDisconnectedCOMError(cx))
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_DISCONNECTED;
						}
					else if (this.CameraDevice.IsUnknownCOMError(cx))
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
						this.CameraDevice.Message += Properties.Resources.USRMSGTXT_WIADEVICE_COM_E_FAIL_DETT;
						}
					else if (this.CameraDevice.IsWIADriverCOMError(cx))
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
						this.CameraDevice.Message += Properties.Resources.USRMSGTXT_WIADEVICE_DRIVER_ERROR;
						}
					else
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_READ_WIADEVICE_FAILED;
						this.CameraDevice.Message += cx.Message;
						}
					}
				else
					{
					if (!this.CameraDevice.IsWIADeviceReady)
						{
						this.CameraDevice.Message = Properties.Resources.APPSTR_NONE_WIADEVICE;
						}
					}
				}

			// Cleared on every outcome, so only the next connect event re-enables the reconnect
			// path.
			this.CameraDevice.IsNewDeviceReadyToConnect = false;
			// The wait cursor set here is reset in LoadCompleted.
			if (this.CameraDevice.IsNewDeviceConnected && this.CameraDevice.IsWIADeviceReady && !this.CameraDevice.Error)
				{
				Mouse.OverrideCursor = Cursors.Wait;

				this.CameraDevice.IsSearching = true;
				this.m_LoadBgndWrkr.RunWorkerAsync();
				}
			}

		#endregion
		#region private -------------------------------------------------------------

		private DeviceManager m_wiaDevManager;
		private WIADevice m_Device;
		private BackgroundWorker m_LoadBgndWrkr;
		private LoadCompletedCallback LoadCompletedCallerCallBack;

		/// <summary>
		/// The device is created before events are registered, because devManager_OnEvent uses
		/// CameraDevice as soon as an event arrives.
		/// </summary>
		private void Init( )
			{
			m_Device = new WIADevice( );

			// Any device's connect and disconnect events, the two that devManager_OnEvent tests.
			m_wiaDevManager = new DeviceManager( );
			m_wiaDevManager.RegisterEvent("{A28BBADE-64B6-11D2-A231-00C04FA31809}", "*");
			m_wiaDevManager.RegisterEvent("{143E4E83-6497-11D2-A231-00C04FA31809}", "*");
			m_wiaDevManager.OnEvent += devManager_OnEvent;

			m_LoadBgndWrkr = new BackgroundWorker( );
			m_LoadBgndWrkr.WorkerReportsProgress = true;
			m_LoadBgndWrkr.WorkerSupportsCancellation = true;
			m_LoadBgndWrkr.DoWork += LoadAsync;
			m_LoadBgndWrkr.ProgressChanged += LoadProgressChanged;
			m_LoadBgndWrkr.RunWorkerCompleted += LoadCompleted;
			}

		/// <summary>
		/// Runs on the worker thread. The search fills ImmaginiDaTrasferire, and the loop always
		/// takes the head of the list and removes it only after a successful transfer. An exception
		/// not caught here reaches LoadCompleted through e.Error.
		/// </summary>
		private void LoadAsync( object sender, DoWorkEventArgs e )
			{
			this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_OP_SCANSIONE;
			this.CameraDevice.SearchImmaginiDaTrasferire();
			if (this.CameraDevice.Error)
				{
				return;
				}
			if (this.CameraDevice.HaImmaginiDaTrasferire == false)
				{
				this.CameraDevice.ImageTransferInfo = String.Empty;
				this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_OP_SCANSIONE_RESULTNEG;
				return;
				}

			this.CameraDevice.IsTransferring = true;
			this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_OP_TRASF;

			int iPercProg = 0;
			// If a transfer sets Error, the loop breaks before RemoveAt, so that item stays in the
			// list; LoadCompleted then resets the list.
			while (this.CameraDevice.ImmaginiDaTrasferire.Count > 0)
				{
				try
					{
					if (this.m_LoadBgndWrkr.CancellationPending)
						{
						e.Cancel = true;
						break;
						}

					Item TheItem = this.CameraDevice.ImmaginiDaTrasferire[0];
					if (TheItem == null)
						{
						break;
						}

					using (MemoryFailPoint memoryFailPoint = new MemoryFailPoint(RAM_SIZE_TO_CHECK_FOR_TRANSFERIMAGE))
						{
						this.CameraDevice.TransferImageItem(TheItem);
						}

					if (this.CameraDevice.Error)
						{
						break;
						}

					Marshal.ReleaseComObject(TheItem);

					//Rimuove l'immagine dalla collezione di lavoro perchè appena trasferita...
					this.CameraDevice.ImmaginiDaTrasferire.RemoveAt(0);

					// Reports the number of images done so far, not a percentage;
					// LoadProgressChanged converts it.
					this.m_LoadBgndWrkr.ReportProgress(++iPercProg);
					}
				catch (InsufficientMemoryException)
					{
					this.CameraDevice.Error = true;
					this.CameraDevice.Message = Properties.Resources.USRMSGTXT_INSUFFICIENTMEMORY_EXCEPTION;
					if (this.m_LoadBgndWrkr.IsBusy)
						{
						this.m_LoadBgndWrkr.CancelAsync();
						}
					break;
					}
				catch (ArgumentOutOfRangeException)
					{
					break;
					}
				catch (IndexOutOfRangeException)
					{
					break;
					}
				}
			}

		private void LoadProgressChanged( object sender, ProgressChangedEventArgs e )
			{
			if (this.CameraDevice.HaImmaginiDaTrasferire == true)
				{
				// Integer division truncates, for example 3 done of 12 gives 25, and 1 of 3 gives
				// 33.
				int iValPerc = (e.ProgressPercentage * 100) / this.CameraDevice.NumImmaginiDaTrasferire;
				if (this.CameraDevice.ProgressPerc != iValPerc)
					{
					this.CameraDevice.ProgressPerc = iValPerc;
					}
				}
			}

		/// <summary>
		/// Runs after LoadAsync returns, whether it was cancelled, failed or finished.
		/// </summary>
		private void LoadCompleted( object sender, RunWorkerCompletedEventArgs e )
			{
			Mouse.OverrideCursor = null;

			this.CameraDevice.IsTransferring = false;
			this.CameraDevice.ResetImmaginiDaTrasferire();

			if (e.Cancelled == true)
				{
				this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_OP_USER_BREAK;
				}
			if (e.Error != null)
				{
				COMException TheCOMError = null;
				if (e.Error is COMException)
					{
					TheCOMError = e.Error as COMException;
					}
				if (TheCOMError != null)
					{
					this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_COM_GENERIC_DETT;
					this.CameraDevice.Message += TheCOMError.ErrorCode.ToString();
					}
				else
					{
					// A non-COM error is appended to the current message rather than replacing it.
					this.CameraDevice.Message += e.Error.Message;
					}
				}
			else
				{
				// Also runs after a cancellation without an exception, so images copied before the
				// cancel still count.
				if (!this.CameraDevice.Error)
					{
					this.CameraDevice.HaImmaginiTrasferite = this.CameraDevice.ImmaginiTrasferite.Count > 0;
					if (this.CameraDevice.HaImmaginiTrasferite == true)
						{
						this.CameraDevice.Message = Properties.Resources.USRMSGTXT_WIADEVICE_OP_SEL_FOTO;
						}
					}
				}

			if (this.LoadCompletedCallerCallBack != null)
				{
				// On the error path, HaImmaginiTrasferite is not recomputed and keeps its earlier
				// value.
				this.LoadCompletedCallerCallBack(this.CameraDevice.HaImmaginiTrasferite);
				}
			}

		#endregion
		}
	}
