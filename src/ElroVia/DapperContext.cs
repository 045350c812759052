/*
 * Reads the SqlConnection connection string from configuration once and hands out a new, unopened
 * connection on each call, which the caller disposes.
 */
using Microsoft.Data.SqlClient;
using System.Data;

public class DapperContext
{
    private readonly IConfiguration _configuration;
    private readonly string _connectionString;

    public DapperContext(IConfiguration configuration)
    {
        _configuration = configuration;
        _connectionString = _configuration.GetConnectionString("SqlConnection");
    }

    public IDbConnection CreateConnection()
    => new SqlConnection(_connectionString);
}
