/*
 * Lists the disks currently present through the SetupAPI and the configuration manager, and asks
 * the system to remove a disk's parent device. The constructor opens a device information set for
 * the disk interface class and keeps it, with the class GUID, in fields. Get walks that set by
 * index until the enumeration reports no more items. For each disk it reads the friendly name and
 * description through GetProperty and records the parent device instance, which Eject takes.
 * Dispose releases the set, so Get belongs between construction and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;

namespace TinyDiskRemover
{


/// <summary>
/// Provides access to system-level enumeration of disks and their attributes.
/// </summary>
class DiskCore
{
	/// <summary>
	/// A struct for storage of device info.
	/// </summary>
	public struct DevInfo
	{
		public DevInfo(string friendlyName, string description, int inst)
		{
			FriendlyName = friendlyName;
			Description = description;
			devInst = inst;
		}

		public string FriendlyName;
		public string Description;
		/// <summary>
		/// Holds the parent instance returned by CM_Get_Parent, not the disk's own instance; this
		/// is the value to pass to Eject.
		/// </summary>
		public int devInst;
	}

	# region WIN32
	
	[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
	internal static extern bool GetVolumeNameForVolumeMountPoint(
		string volumeName, StringBuilder uniqueVolumeName, int uniqueNameBufferCapacity); 


	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
	internal static extern bool SetupDiEnumDeviceInterfaces(
		IntPtr deviceInfoSet,
		SP_DEVINFO_DATA deviceInfoData,
		ref Guid interfaceClassGuid,
		Int32 memberIndex,
		SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
	internal static extern bool SetupDiGetDeviceInterfaceDetail(
		IntPtr deviceInfoSet,
		SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
		IntPtr deviceInterfaceDetailData,
		Int32 deviceInterfaceDetailDataSize,
		ref Int32 requiredSize,
		SP_DEVINFO_DATA deviceInfoData);

	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
	{
		internal Int32 cbSize;
		internal Int16 devicePath; // first char of string path
	}

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
	internal static extern bool SetupDiGetDeviceRegistryProperty(
		IntPtr deviceInfoSet,
		SP_DEVINFO_DATA deviceInfoData,
		Int32 property,
		out Int32 propertyRegDataType,
		IntPtr propertyBuffer,
		Int32 propertyBufferSize,
		out Int32 requiredSize);

	/// <summary>
	/// Property codes for SetupDiGetDeviceRegistryProperty; Get reads the device description and
	/// the friendly name.
	/// </summary>
	internal const Int32 SPDRP_DEVICEDESC = 0x00000000;
	internal const Int32 SPDRP_CAPABILITIES = 0x0000000F;
	internal const Int32 SPDRP_CLASS = 0x00000007;
	internal const Int32 SPDRP_CLASSGUID = 0x00000008;
	internal const Int32 SPDRP_FRIENDLYNAME = 0x0000000C;

	[DllImport("setupapi.dll", SetLastError = true)]
	internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, Int32 enumerator, IntPtr hwndParent, Int32 flags);

	[DllImport("setupapi.dll")]
	internal static extern UInt32 SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

	[DllImport("setupapi.dll")]
	internal static extern Int32 CM_Get_Parent(ref Int32 pdnDevInst, Int32 dnDevInst, Int32 ulFlags);

	[DllImport("setupapi.dll")]
	internal static extern Int32 CM_Get_Device_ID(Int32 dnDevInst, StringBuilder buffer, Int32 bufferLen, Int32 ulFlags);

	[DllImport("setupapi.dll", EntryPoint = "CM_Request_Device_Eject")]
	internal static extern Int32 CM_Request_Device_Eject_NoUi(Int32 dnDevInst, IntPtr pVetoType, StringBuilder pszVetoName, Int32 ulNameLength, Int32 ulFlags);	

	[StructLayout(LayoutKind.Sequential)]
	internal class SP_DEVICE_INTERFACE_DATA
	{
		/// <summary>
		/// The size must be set to the marshalled size of the structure before each call, because
		/// SetupAPI checks it against the layout it expects.
		/// </summary>
		internal Int32 cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
		internal Guid interfaceClassGuid = Guid.Empty;
		internal Int32 flags;
		internal IntPtr reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal class SP_DEVINFO_DATA
	{
		internal Int32 cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
		internal Guid classGuid = System.Guid.Empty;
		internal Int32 devInst; 
		internal IntPtr reserved;
	}

	
	/// <summary>
	/// The constructor compares the handle returned by SetupDiGetClassDevs against this value
	/// through ToInt64.
	/// </summary>
	internal const Int32 INVALID_HANDLE_VALUE = -1;
	internal const Int32 WM_DEVICECHANGE = 0x0219;
	internal const Int32 ERROR_NO_MORE_ITEMS = 259;
	internal const Int32 ERROR_INSUFFICIENT_BUFFER = 122;
	internal const Int32 ERROR_INVALID_DATA = 13;

	internal const string GUID_DEVINTERFACE_VOLUME = "53f5630d-b6bf-11d0-94f2-00a0c91efb8b";
	internal const string GUID_DEVINTERFACE_DISK = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";
	
	internal const Int32 DIGCF_PRESENT = 0x00000002;
	internal const Int32 DIGCF_DEVICEINTERFACE = 0x00000010;


	#endregion

	/// <summary>
	/// Opened in the constructor and zeroed by Dispose; every SetupAPI call in Get and GetProperty
	/// uses this set.
	/// </summary>
	IntPtr _deviceInfoSet;
	Guid _classGuid;

	/// <summary>
	/// Gets a property value as a string.
	/// </summary>
	/// <param name="devData">The device data object.</param>
	/// <param name="property">The property to be retrieved.</param>
	string GetProperty(SP_DEVINFO_DATA devData, Int32 property, string defaultValue)
	{
		if (devData == null) 
			throw new ArgumentNullException("devData");

		Int32 iRegType;
		Int32 iRequiredSize = 0;
		// The buffer is fixed at 1024 bytes and iRequiredSize is not consulted, so a longer
		// property value makes the call fail and the error is thrown.
		Int32 iBufSize = 1024;

		IntPtr pPropertyBuffer;
		pPropertyBuffer = Marshal.AllocHGlobal(iBufSize);

		if(!SetupDiGetDeviceRegistryProperty(_deviceInfoSet, devData,
			property, out iRegType, pPropertyBuffer, iBufSize, out iRequiredSize))
		{
			// Freeing first is harmless because GetLastWin32Error returns the error saved right
			// after the SetLastError call.
			Marshal.FreeHGlobal(pPropertyBuffer);
			
			Int32 lastErr = Marshal.GetLastWin32Error();

			// ERROR_INVALID_DATA means the device has no such property, so the caller's default is
			// returned; any other error is thrown.
			if (lastErr != ERROR_INVALID_DATA)
				throw new Win32Exception(lastErr);
			else
				return defaultValue;
		}

		// The string is read up to its first null character, with the same character width that
		// CharSet.Auto chose for the call.
		string Result = Marshal.PtrToStringAuto(pPropertyBuffer);
		Marshal.FreeHGlobal(pPropertyBuffer);
		return Result;
	}

	/// <summary>
	/// Creates the DiskCore object.
	/// </summary>
	public DiskCore()
	{
		_classGuid = new Guid(DiskCore.GUID_DEVINTERFACE_DISK);

		// Together the flags select the interfaces of the disk class whose devices are present
		// now.
		_deviceInfoSet = SetupDiGetClassDevs(ref _classGuid, 0, IntPtr.Zero, 
			DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
		if (_deviceInfoSet.ToInt64() == INVALID_HANDLE_VALUE)
			throw new Win32Exception(Marshal.GetLastWin32Error());
	}

	public DevInfo[] Get()
	{
		// A queue keeps the disks in enumeration order for the returned array.
		Queue<DevInfo> Result = new Queue<DevInfo>();

		Int32 devIndex = 0; // Current device instance

		while(true)
		{
			SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

			// Polls the device interfaces
			if(!SetupDiEnumDeviceInterfaces(_deviceInfoSet,
				null, ref _classGuid, devIndex, deviceInterfaceData))
			{
				int err = Marshal.GetLastWin32Error();

				// No more items? It's okay then
				if (err == ERROR_NO_MORE_ITEMS) break;
				throw new Win32Exception(err);
			}

			SP_DEVINFO_DATA devData = new SP_DEVINFO_DATA();

			// Fetches needed buffer length for details about the storage device
			Int32 detailDataBuffSize = 0;
			// With no buffer this call only fills devData, whose devInst is read below.
			// ERROR_INSUFFICIENT_BUFFER is the expected failure, and the detail data itself is
			// never fetched.
			bool success = SetupDiGetDeviceInterfaceDetail(_deviceInfoSet, deviceInterfaceData,
				IntPtr.Zero, 0, ref detailDataBuffSize, devData);

			if (success == false)
			{
				int err = Marshal.GetLastWin32Error();
				if (err != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(err);
			}

			Int32 devInfoInst = 0;

			// The return value is ignored, so if no parent is found devInfoInst stays 0.
			CM_Get_Parent(ref devInfoInst, devData.devInst, 0);

			// The friendly name and the description;
			// either is null when the device has no such property.
			string FriendlyName = GetProperty(devData, SPDRP_FRIENDLYNAME, null);
			string Description = GetProperty(devData, SPDRP_DEVICEDESC, null);

			Result.Enqueue(new DevInfo(FriendlyName, Description, devInfoInst));

			// Index 0, 1, 2 and so on, until the enumeration reports ERROR_NO_MORE_ITEMS.
			devIndex++;
		}

		return Result.ToArray();
	}

	public static void Eject(Int32 devInst)
	{
		// No veto buffer is passed and the result is discarded, so a caller cannot tell whether
		// the removal was vetoed.
		CM_Request_Device_Eject_NoUi(devInst, IntPtr.Zero, null, 0, 0);
	}

	/// <summary>
	/// Free unmanaged resources.
	/// </summary>
	public void Dispose()
	{
		// Zeroing the handle after destroying it makes a second Dispose do nothing.
		if (_deviceInfoSet != IntPtr.Zero)
		{
			SetupDiDestroyDeviceInfoList(_deviceInfoSet);
			_deviceInfoSet = IntPtr.Zero;
		}
	}
}

}
