namespace ZalsaDex.Controllers;

public partial class ExporterController : PortalBaseController
{
    /// <summary>
    /// Определение типа идентификатора файла.
    /// </summary>
    private enum DriveIdKind
    {
        /// <summary>
        /// Zero value, so an unset DriveIdKind defaults to AttachedObject.
        /// </summary>
        AttachedObject,
        DiskFile
    }
}
