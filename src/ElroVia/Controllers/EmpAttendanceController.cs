/*
 * Serves GET api/employeesattendance. It checks the year, month and day query values, then passes
 * them unchanged to the injected repository. It returns the rows as 200, returns 400 when the
 * checks fail, or returns 500 with the exception message.
 */
using ElroVia.Contracts;
using Microsoft.AspNetCore.Mvc;
using System.Text.RegularExpressions;

namespace ElroVia.Controllers
{
    [Route("api/employeesattendance")]
    [ApiController]
    public class EmpAttendanceController : ControllerBase
    {
        private readonly IEmpAttendanceRepository _empAttendanceRepository;

        public EmpAttendanceController(IEmpAttendanceRepository empAttendanceRepository)
        {
            _empAttendanceRepository = empAttendanceRepository;
        }

        [HttpGet]
        public async Task<IActionResult> GetEmpAttendance(string year, string month, string day)
        {
            try
            {
                // A null year makes Regex.IsMatch throw, which lands in the 500 branch.
                bool isYearValid = Regex.IsMatch(year, @"^\d{4}$");

                // The check passes 2024/0/0 (whole year), 2024/3/0 and 2024/3/5, and rejects
                // 2024/0/5. A missing month or day converts to 0, while non-numeric text throws
                // and also ends in the 500 branch.
                if (isYearValid && (Convert.ToInt32(month) != 0 || Convert.ToInt32(day) == 0))
                {
                    var result = await _empAttendanceRepository.GetEmployeeAttendance(year, month, day);
                    return Ok(result);
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }
        }
    }
}
