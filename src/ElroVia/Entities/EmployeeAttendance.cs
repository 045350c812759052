namespace ElroVia.Entities
{
    /// <summary>
    /// The repository's queries fill this row shape by column name. Id is a row number within one
    /// result, not a stored key.
    /// </summary>
    public class EmployeeAttendance
    {
        public int Id { get; set; }
        public string? CardNo { get; set; }
        public string? EmployeeName { get; set; }
        public string? InTime { get; set; }
        public string? OutTime { get; set; }
        public string? Hours { get; set; }
        public string? Minutes { get; set; }
    }
}
