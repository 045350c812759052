/*
 * Turns a year, month and day filter into one of three SQL Server queries and maps the rows into
 * EmployeeAttendance through Dapper. GetEmployeeAttendance, the interface method, reads one in
 * time and one out time per time-register row for active employees. GetEmployeeAttendanceOld
 * builds the same columns from raw punches instead. Both methods open a fresh connection from
 * DapperContext on each call and pass the three strings as SQL parameters.
 */
using Dapper;
using ElroVia.Contracts;
using ElroVia.Entities;

namespace ElroVia.Repository
{
    public class EmpAttendanceRepository : IEmpAttendanceRepository
    {
        private readonly DapperContext _context;

        public EmpAttendanceRepository(DapperContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Derives attendance from the punch audit table. For each card and calendar day, the
        /// earliest punch is the in time and the latest is the out time, so a day with a single
        /// punch gives 0 hours and 0 minutes.
        /// </summary>
        public async Task<IEnumerable<EmployeeAttendance>> GetEmployeeAttendanceOld(string year, string month, string day)
        {
            string query = string.Empty;

            // A month and day of zero select the whole year; the controller lets month 0 through
            // only when day is also 0.
            if ((Convert.ToInt32(month) == 0) && (Convert.ToInt32(day) == 0))
            {
                query = @"SELECT ROW_NUMBER() OVER(ORDER BY tblAttend.CARDNO ASC) AS Id, tblAttend.CARDNO as CardNo, tblEmp.empname as EmployeeName, MIN(tblAttend.OFFICEPUNCH) AS InTime, MAX(tblAttend.OFFICEPUNCH) AS OutTime,
                  DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) / 60 AS [Hours], DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) % 60 AS [Minutes]
FROM     dbo.TBLAUDITTRIAL AS tblAttend INNER JOIN
                  dbo.tblemployee AS tblEmp ON tblAttend.CARDNO = tblEmp.paycode
Where YEAR(tblAttend.OFFICEPUNCH) = @year
GROUP BY tblAttend.CARDNO, tblEmp.empname, YEAR(tblAttend.OFFICEPUNCH), MONTH(tblAttend.OFFICEPUNCH), DAY(tblAttend.OFFICEPUNCH)
ORDER BY tblAttend.CARDNO";
            }
            else if ((Convert.ToInt32(month) > 0) && (Convert.ToInt32(day) > 0))
            {
                query = @"SELECT ROW_NUMBER() OVER(ORDER BY tblAttend.CARDNO ASC) AS Id, tblAttend.CARDNO as CardNo, tblEmp.empname as EmployeeName, MIN(tblAttend.OFFICEPUNCH) AS InTime, MAX(tblAttend.OFFICEPUNCH) AS OutTime,
                  DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) / 60 AS [Hours], DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) % 60 AS [Minutes]
FROM     dbo.TBLAUDITTRIAL AS tblAttend INNER JOIN
                  dbo.tblemployee AS tblEmp ON tblAttend.CARDNO = tblEmp.paycode
Where YEAR(tblAttend.OFFICEPUNCH) = @year AND MONTH(tblAttend.OFFICEPUNCH) = @month AND DAY(tblAttend.OFFICEPUNCH) = @day
GROUP BY tblAttend.CARDNO, tblEmp.empname, YEAR(tblAttend.OFFICEPUNCH), MONTH(tblAttend.OFFICEPUNCH), DAY(tblAttend.OFFICEPUNCH)
ORDER BY tblAttend.CARDNO";
            }
            else if ((Convert.ToInt32(year) > 0) && (Convert.ToInt32(day) == 0))
            {
                // Reached when day is 0 and month is non-zero, so the query filters on year and
                // month.
                query = @"SELECT ROW_NUMBER() OVER(ORDER BY tblAttend.CARDNO ASC) AS Id, tblAttend.CARDNO as CardNo, tblEmp.empname as EmployeeName, MIN(tblAttend.OFFICEPUNCH) AS InTime, MAX(tblAttend.OFFICEPUNCH) AS OutTime,
                  DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) / 60 AS [Hours], DATEDIFF(mi, MIN(tblAttend.OFFICEPUNCH),
                  MAX(tblAttend.OFFICEPUNCH)) % 60 AS [Minutes]
FROM     dbo.TBLAUDITTRIAL AS tblAttend INNER JOIN
                  dbo.tblemployee AS tblEmp ON tblAttend.CARDNO = tblEmp.paycode
Where YEAR(tblAttend.OFFICEPUNCH) = @year AND MONTH(tblAttend.OFFICEPUNCH) = @month
GROUP BY tblAttend.CARDNO, tblEmp.empname, YEAR(tblAttend.OFFICEPUNCH), MONTH(tblAttend.OFFICEPUNCH), DAY(tblAttend.OFFICEPUNCH)
ORDER BY tblAttend.CARDNO";
            }
            using (var connection = _context.CreateConnection())
            {
                // The anonymous object supplies @year, @month and @day as strings, which SQL
                // Server converts when comparing them with YEAR, MONTH and DAY results. A query
                // that runs longer than 60 seconds fails.
                var employeeAttendances = await connection.QueryAsync<EmployeeAttendance>(query, new { year, month, day }, commandTimeout: 60);
                return employeeAttendances.ToList();
            }
        }

        /// <summary>
        /// Returns one row per time-register entry of an active employee (active = 'Y'), taking in1
        /// as the in time and out2 as the out time. The date filter applies to dateoffice.
        /// </summary>
        public async Task<IEnumerable<EmployeeAttendance>> GetEmployeeAttendance(string year, string month, string day)
        {
            string query = string.Empty;

            if ((Convert.ToInt32(month) == 0) && (Convert.ToInt32(day) == 0))
            {
                // Hours and Minutes split the minute difference. For example, in1 09:00 and out2
                // 17:45 give 525 minutes, so 8 hours and 45 minutes. A null out2 yields 0 and 0,
                // while a null in1 with out2 set leaves both null.
                query = @"
        SELECT
            ROW_NUMBER() OVER (ORDER BY tr.paycode ASC) AS Id,
            tr.paycode AS CardNo,
            emp.empname AS EmployeeName,
            tr.in1 AS InTime,
            tr.out2 AS OutTime,
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) / 60
            END AS [Hours],
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) % 60
            END AS [Minutes]
        FROM tbltimeregister tr
        INNER JOIN tblemployee emp
            ON tr.paycode = emp.paycode
        WHERE
            emp.active = 'Y'
            AND YEAR(tr.dateoffice) = @year
        ORDER BY tr.paycode";
            }
            else if ((Convert.ToInt32(month) > 0) && (Convert.ToInt32(day) > 0))
            {
                // For a single day, all three date parts must match dateoffice.
                query = @"
        SELECT
            ROW_NUMBER() OVER (ORDER BY tr.paycode ASC) AS Id,
            tr.paycode AS CardNo,
            emp.empname AS EmployeeName,
            tr.in1 AS InTime,
            tr.out2 AS OutTime,
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) / 60
            END AS [Hours],
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) % 60
            END AS [Minutes]
        FROM tbltimeregister tr
        INNER JOIN tblemployee emp
            ON tr.paycode = emp.paycode
        WHERE
            emp.active = 'Y'
            AND YEAR(tr.dateoffice) = @year
            AND MONTH(tr.dateoffice) = @month
            AND DAY(tr.dateoffice) = @day
        ORDER BY tr.paycode";
            }
            else if ((Convert.ToInt32(year) > 0) && (Convert.ToInt32(day) == 0))
            {
                // For a month of a year. The row number restarts at 1 in every result, so Id
                // values repeat across calls.
                query = @"
        SELECT
            ROW_NUMBER() OVER (ORDER BY tr.paycode ASC) AS Id,
            tr.paycode AS CardNo,
            emp.empname AS EmployeeName,
            tr.in1 AS InTime,
            tr.out2 AS OutTime,
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) / 60
            END AS [Hours],
            CASE 
                WHEN tr.out2 IS NULL THEN 0
                ELSE DATEDIFF(MINUTE, tr.in1, tr.out2) % 60
            END AS [Minutes]
        FROM tbltimeregister tr
        INNER JOIN tblemployee emp
            ON tr.paycode = emp.paycode
        WHERE
            emp.active = 'Y'
            AND YEAR(tr.dateoffice) = @year
            AND MONTH(tr.dateoffice) = @month
        ORDER BY tr.paycode";
            }
            // Each call gets its own connection, which is disposed when the using block ends.
            using (var connection = _context.CreateConnection())
            {
                var employeeAttendances = await connection.QueryAsync<EmployeeAttendance>(query, new { year, month, day }, commandTimeout: 60);
                // ToList hands back a materialized list before the connection is disposed.
                return employeeAttendances.ToList();
            }
        }

    }
}
