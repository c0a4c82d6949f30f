/*
 * Gives Windows Forms windows a BroadcastListener implementation in which every callback does
 * nothing, so a derived form overrides only the replies it handles and the others are dropped. Get
 * callbacks receive a parsed structure or a single value; Set callbacks receive a bool outcome or
 * no argument at all.
 */
using System.Windows.Forms;

namespace ValtaVex
{
    public class BroadcastForm : Form, BroadcastListener
    {
        /// <summary>
        /// The bodies are empty, so an override need not call base because the base runs nothing.
        /// </summary>
        public virtual void OnDeviceFound(DISCONVER_DEV_T dd) { }
        public virtual void OnGetDevInfo(DEVINFO_T di) { }
        public virtual void OnGetFaceNetwork(RK_NETPARAM_T np) { }
        public virtual void OnGetFaceOtherParam(OtherParam_T op) { }
        public virtual void OnGetFacePunchDay(Punch_DAY_T pd) { }
        public virtual void OnGetFaceRebootTime(REBOOT_TIME_T rt) { }
        public virtual void OnGetLicense(string licenseData) { }
        public virtual void OnGetPlatformInfo(PLATFORM_INFO_T pi) { }
        public virtual void OnGetPostRecordParam(PostRecordParam_T result) { }
        public virtual void OnGetSendCardParam(SendCardParam_T result) { }
        public virtual void OnPridalorGetCardMode(int mode) { }
        public virtual void OnPridalorGetDeviceName(string deviceName) { }
        public virtual void OnPridalorGetDeviceSecret(string deviceSecret) { }
        public virtual void OnPridalorGetDoorNo(int doorNo) { }
        public virtual void OnPridalorGetProductKey(string productKey) { }
        public virtual void OnPridalorGetSectionPassword(string password) { }
        public virtual void OnPridalorSetCardMode() { }
        public virtual void OnPridalorSetDeviceName() { }
        public virtual void OnPridalorSetDeviceSecret() { }
        public virtual void OnPridalorSetDoorNo() { }
        public virtual void OnPridalorSetProductKey() { }
        public virtual void OnPridalorSetSectionPassword() { }
        public virtual void OnSetFaceNetwork(bool result) { }
        public virtual void OnSetFaceOtherParam(bool result) { }
        public virtual void OnSetFacePunchDay(bool result) { }
        public virtual void OnSetFaceRebootTime(bool result) { }
        /// <summary>
        /// These three names begin with a lowercase "on", so an override must copy that casing
        /// exactly; one spelled OnSetLicense with the override keyword would fail to compile.
        /// </summary>
        public virtual void onSetLicense(bool result) { }
        public virtual void onSetPostRecordParam(bool result) { }
        public virtual void onSetSendCardParam(bool result) { }
    }
}
