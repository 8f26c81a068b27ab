/*
 * Pairs a check of whether a device can be created with its creation.
 */
namespace Dramevan.Web.Helpers.DeviceCreator
{
    public interface IDeviceCreator
    {
        bool CanCreate();
        void CreateDevice();
    }
}
