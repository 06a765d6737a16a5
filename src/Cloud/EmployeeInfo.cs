namespace RG.BioAcceso.Cloud {
    /// <summary>
    /// An employee listed in a SiteReportResponse. Nothing reads its content yet.
    /// </summary>
    public class EmployeeInfo {
    }
}
