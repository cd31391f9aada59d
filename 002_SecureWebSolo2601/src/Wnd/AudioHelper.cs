/*
 * Sets one audio endpoint as Windows' default. Both public entry points pass the same device ID to
 * SetDefaultEndpoint, which creates a PolicyConfigClient COM object, casts it to IPolicyConfig,
 * and calls its SetDefaultEndpoint once for each of the Console, Multimedia and Communications
 * roles. The first failing HRESULT stops the loop with an exception, and the COM object is
 * released either way.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Secure_Web_Solo_26._01.Wnd
{
    /// <summary>
    /// Makes an audio endpoint Windows' default through the Core Audio policy-config interface.
    /// The endpoint ID decides whether a playback or a capture default changes.
    /// </summary>
    internal static class AudioHelper
    {
        public static void SetDefaultAudioPlaybackDevice(string deviceId) => SetDefaultEndpoint(deviceId);

        /// <summary>
        /// This has the same body as the playback method, and nothing here checks that the ID
        /// belongs to a capture endpoint.
        /// </summary>
        public static void SetDefaultAudioCaptureDevice(string deviceId) => SetDefaultEndpoint(deviceId);

        private static void SetDefaultEndpoint(string deviceId)
        {
            // The cast does a QueryInterface on the coclass instance and throws
            // InvalidCastException if the object lacks IPolicyConfig.
            var policyConfig = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                // Roles are set in this order. ThrowExceptionForHR throws for a failure HRESULT
                // and does nothing for success. So if Multimedia fails, Console has already
                // changed and Communications is never tried.
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                    Marshal.ThrowExceptionForHR(policyConfig.SetDefaultEndpoint(deviceId, role));
            }
            finally
            {
                // This releases the runtime callable wrapper at once instead of at finalization,
                // on success and on exception alike.
                Marshal.ReleaseComObject(policyConfig);
            }
        }

        /// <summary>
        /// Because this coclass is marked ComImport, `new PolicyConfigClient()` creates the COM
        /// object registered under this CLSID.
        /// </summary>
        [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
        private class PolicyConfigClient
        {
        }

        /// <summary>
        /// The slots before SetDefaultEndpoint are declared only to keep the vtable order.
        /// </summary>
        [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPolicyConfig
        {
            [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr format);
            [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, bool isDefault, IntPtr format);
            [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
            [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
            [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, bool isDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
            [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr period);
            [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
            [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
            [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
            [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
            /// <summary>
            /// PreserveSig hands back the raw HRESULT instead of throwing, which is why the caller
            /// checks it itself. Role is passed as its integer value.
            /// </summary>
            [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        }
    }
}
