/*
 * Declares the lookup of attendance rows, filtered by year, month and day strings.
 */
using ElroVia.Entities;

namespace ElroVia.Contracts
{
    public interface IEmpAttendanceRepository
    {
        Task<IEnumerable<EmployeeAttendance>> GetEmployeeAttendance(string year, string month, string day);
    }
}
