/*
 * Reverts this EF Core migration: Down drops six tables, then removes the FallbackSubtitleLanguage
 * column from Users, discarding the data they hold.
 */
namespace Marquee.Server.Data.Migrations;

using Marquee.Server.Data;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

public partial class Library : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DropTable deletes the whole table, including every row in it.
        migrationBuilder.DropTable(
            name: "Files");

        migrationBuilder.DropTable(
            name: "HomeLayouts");

        migrationBuilder.DropTable(
            name: "Items");

        migrationBuilder.DropTable(
            name: "Libraries");

        migrationBuilder.DropTable(
            name: "NetworkShares");

        migrationBuilder.DropTable(
            name: "Progress");

        // The Users table itself is kept, and only this one column is removed from it.
        migrationBuilder.DropColumn(
            name: "FallbackSubtitleLanguage",
            table: "Users");
    }
}
