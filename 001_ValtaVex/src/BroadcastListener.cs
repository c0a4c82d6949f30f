/*
 * Defines the callbacks an implementer receives for device discovery, for read replies that carry
 * parsed structures or strings, and for write acknowledgements. Most set callbacks report success
 * as a bool, while the Pridalor set callbacks carry nothing.
 */
using System.Net.Sockets;
using System.Windows.Forms;

namespace ValtaVex
{
    /// <summary>
    /// Every member returns void, so an implementer can only react to a reply and cannot pass an
    /// answer back through this interface.
    /// </summary>
    public interface BroadcastListener
    {
        void OnDeviceFound(DISCONVER_DEV_T dd);
        void OnGetPlatformInfo(PLATFORM_INFO_T pi);

        void OnGetFaceNetwork(RK_NETPARAM_T np);
        void OnGetFaceRebootTime(REBOOT_TIME_T rt);
        void OnGetFacePunchDay(Punch_DAY_T pd);
        void OnGetFaceOtherParam(OtherParam_T op);
        void OnGetDevInfo(DEVINFO_T di);

        /// <summary>
        /// These setters pair with the OnGetFace callbacks above and receive only a result flag,
        /// not the values that were written.
        /// </summary>
        void OnSetFaceNetwork(bool result);
        void OnSetFaceRebootTime(bool result);
        void OnSetFacePunchDay(bool result);
        void OnSetFaceOtherParam(bool result);

        void OnGetLicense(string licenseData);

        /// <summary>
        /// This, onSetSendCardParam and onSetPostRecordParam start with a lower-case "on", and an
        /// implementing class must match that spelling exactly.
        /// </summary>
        void onSetLicense(bool result);

        void OnGetSendCardParam(SendCardParam_T result);

        void onSetSendCardParam(bool result);

        void OnGetPostRecordParam(PostRecordParam_T result);

        void onSetPostRecordParam(bool result);

        void OnPridalorGetDeviceName(string deviceName);

        void OnPridalorGetDeviceSecret(string deviceSecret);

        void OnPridalorGetProductKey(string productKey);

        /// <summary>
        /// The Pridalor set callbacks take no argument and only signal that the reply arrived.
        /// </summary>
        void OnPridalorSetDeviceName();

        void OnPridalorSetDeviceSecret();

        void OnPridalorSetProductKey();

        void OnPridalorGetSectionPassword(string password);

        void OnPridalorSetSectionPassword();

        void OnPridalorGetDoorNo(int doorNo);

        void OnPridalorSetDoorNo();

        void OnPridalorGetCardMode(int mode);

        void OnPridalorSetCardMode();
    }

}
