/*
 * Builds the web host. The connection factory lives for the whole app, a new repository is created
 * for each request, and controllers receive it through their constructor. Swagger and its UI are
 * served only in Development and Production. Controllers are mapped after HTTPS redirection and
 * authorization.
 */
using ElroVia.Contracts;
using ElroVia.Repository;

namespace ElroVia
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // A singleton is enough because DapperContext keeps only the connection string and
            // creates a new connection per call.
            builder.Services.AddSingleton<DapperContext>();
            builder.Services.AddScoped<IEmpAttendanceRepository, EmpAttendanceRepository>();
            builder.Services.AddControllers();

            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            var app = builder.Build();
            // Configure the HTTP request pipeline.
            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            else if (app.Environment.IsProduction())
            {
                app.UseSwagger();
                app.UseSwaggerUI(c => {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "SecureSwagger v1");
                }
                );
            }
            app.UseHttpsRedirection();
            app.UseAuthorization();


            app.MapControllers();

            app.Run();
        }
    }
}
