using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Dapper;
using ElroVia.Contracts;
using ElroVia.Entities;
using ElroVia.Repository;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ElroVia.Tests
{
    // The SQL Server stand-in with schema.sql, on a free loopback port, and the API pointed at it.
    public class ApiFactory : WebApplicationFactory<Program>
    {
        private readonly string _connectionString;

        public ApiFactory()
        {
            var port = FreePort();
            _ = SqlServer.Program.Main(["--port", port.ToString(), "schema.sql"]);
            _connectionString = $"Server=127.0.0.1,{port};Encrypt=False";
            using var connection = new SqlConnection(_connectionString);
            connection.Execute("INSERT INTO tblemployee (paycode, empname, active) VALUES (@paycode, @empname, @active)",
                Fields("001 Ann Y", "002 Bob Y", "003 Cid N", "004 Dee Y").Select(f => new { paycode = f[0], empname = f[1], active = f[2] }));
            connection.Execute("INSERT INTO tbltimeregister (paycode, dateoffice, in1, out2) VALUES (@paycode, @dateoffice, @in1, @out2)",
                Fields("001 2026-12-13 08:50 17:10", "002 2026-12-01 09:00", "003 2026-12-13 08:00 16:00", "004 2026-11-20 07:10 15:50", "001 2025-12-13 08:00 12:00")
                    .Select(f => new { paycode = f[0], dateoffice = f[1], in1 = $"{f[1]} {f[2]}", out2 = f.Length > 3 ? $"{f[1]} {f[3]}" : null }));
            connection.Execute("INSERT INTO TBLAUDITTRIAL (CARDNO, OFFICEPUNCH) VALUES (@card, @punch)",
                Fields("001 2026-12-13 08:50", "001 2026-12-13 12:00", "001 2026-12-13 17:10", "002 2026-12-01 10:00", "002 2026-12-01 19:45", "004 2026-11-20 07:00", "004 2026-11-20 15:00")
                    .Select(f => new { card = f[0], punch = $"{f[1]} {f[2]}" }));
        }

        private static IEnumerable<string[]> Fields(params string[] lines)
            => lines.Select(line => line.Split(' '));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
            => builder.UseSetting("ConnectionStrings:SqlConnection", _connectionString);
    }

    public class AttendanceTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _factory;

        public AttendanceTests(ApiFactory factory)
        {
            _factory = factory;
        }

        // The day (12/13), the month (12) and the year 2026 hold the first one, two and three rows.
        private static async Task AssertPeriods(Func<string, string, Task<IEnumerable<EmployeeAttendance>>> attendance, params string[] rows)
        {
            foreach (var (month, day, count) in new[] { ("12", "13", 1), ("12", "0", 2), ("0", "0", 3) })
            {
                var found = await attendance(month, day);
                Assert.Equal(rows[..count], found.Select(row => $"{row.Id} {row.CardNo} {row.EmployeeName} {row.InTime} {row.OutTime} {row.Hours} {row.Minutes}"));
            }
        }

        [Fact]
        public Task ReportCoversTheYearTheMonthOrTheDayOfActiveEmployees()
            => AssertPeriods(async (month, day) => (await _factory.CreateClient().GetFromJsonAsync<EmployeeAttendance[]>($"api/employeesattendance?year=2026&month={month}&day={day}"))!,
                "1 001 Ann 2026-12-13 08:50 2026-12-13 17:10 8 20", "2 002 Bob 2026-12-01 09:00  0 0", "3 004 Dee 2026-11-20 07:10 2026-11-20 15:50 8 40");

        [Fact]
        public Task OldReportTakesFirstAndLastPunchOfEachDay()
        {
            var repository = (EmpAttendanceRepository)_factory.Services.CreateScope().ServiceProvider.GetRequiredService<IEmpAttendanceRepository>();
            return AssertPeriods((month, day) => repository.GetEmployeeAttendanceOld("2026", month, day),
                "1 001 Ann 2026-12-13 08:50 2026-12-13 17:10 8 20", "2 002 Bob 2026-12-01 10:00 2026-12-01 19:45 9 45", "3 004 Dee 2026-11-20 07:00 2026-11-20 15:00 8 0");
        }

        [Fact]
        public async Task ReportErrorsAnswer400Or500()
        {
            var client = _factory.CreateClient();
            var closed = _factory.WithWebHostBuilder(builder => builder.UseSetting("ConnectionStrings:SqlConnection", $"Server=127.0.0.1,{ApiFactory.FreePort()};Encrypt=False;Connect Timeout=2")).CreateClient();
            var answers = new (HttpStatusCode Status, HttpClient Client, string Query, string Message)[]
            {
                (HttpStatusCode.BadRequest, client, "year=26&month=12&day=13", "Bad Request"),
                (HttpStatusCode.InternalServerError, client, "year=2026&month=x&day=0", "The input string 'x' was not in a correct format."),
                (HttpStatusCode.BadRequest, client, "year=2026&month=0&day=13", "Bad Request"),
                (HttpStatusCode.InternalServerError, closed, "year=2026&month=12&day=13", "A network-related or instance-specific error occurred"),
            };
            foreach (var answer in answers)
            {
                var response = await answer.Client.GetAsync($"api/employeesattendance?{answer.Query}");
                Assert.Equal(answer.Status, response.StatusCode);
                Assert.Contains(answer.Message, await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task SwaggerListsTheReportInDevelopmentAndProduction()
        {
            foreach (var environment in new[] { "Development", "Production" })
            {
                var client = _factory.WithWebHostBuilder(builder => builder.UseEnvironment(environment)).CreateClient();
                var document = await client.GetStringAsync("swagger/v1/swagger.json");
                Assert.Contains("\"/api/employeesattendance\"", document);
                Assert.All(new[] { "year", "month", "day" }, name => Assert.Contains($"\"name\": \"{name}\"", document));
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("swagger/index.html")).StatusCode);
                Assert.Equal(environment == "Production", (await client.GetStringAsync("swagger/index.js")).Contains("\"SecureSwagger v1\""));
            }
        }
    }
}
