/*
 * Rolls the schema back by first removing two triggers on AuditLog, then dropping eight tables,
 * AuditLog among them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace App.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261024094114_Stammdaten")]
    public partial class Stammdaten : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The triggers are dropped before their table; IF EXISTS lets the rollback go on when
            // a trigger is already absent, and suppressTransaction false keeps each statement
            // inside the migration's transaction.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS AuditLog_NoUpdate;", suppressTransaction: false);
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS AuditLog_NoDelete;", suppressTransaction: false);
            // Each drop removes the table with all its rows, so rolling back loses that data.
            migrationBuilder.DropTable("AuditLog");
            migrationBuilder.DropTable("CatalogItems");
            migrationBuilder.DropTable("CompanyProfile");
            migrationBuilder.DropTable("Customers");
            migrationBuilder.DropTable("NumberRanges");
            migrationBuilder.DropTable("Settings");
            migrationBuilder.DropTable("TextTemplates");
            migrationBuilder.DropTable("Units");
        }
    }
}
