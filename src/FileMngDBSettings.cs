/*
 * Connection settings type for this service; every member is inherited from DBSettings.
 */
using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.FileManagementService.Business
{
    public class FileMngDBSettings : DBSettings
    {
        public FileMngDBSettings()
        {
        }
    }
}
