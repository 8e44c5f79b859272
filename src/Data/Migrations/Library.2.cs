using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Marquee.Server.Data.Migrations;

/// <inheritdoc />
public partial class Library : Migration
{
}
