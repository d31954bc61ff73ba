/*
 * Creates the PostgreSQL schema for accounts and settings. It adds users, roles linked through
 * user_role and role_permission, the per-user sign-in records (refresh tokens, trusted devices,
 * one-time-code challenges), an audit log and a key/value settings table. Up creates each parent
 * table before the tables whose foreign keys point at it, then adds the indexes, and Down drops
 * the tables in the reverse dependency order. Child rows cascade away with their user or role, but
 * the audit log has no foreign key, so its rows and the user name copied into them outlive the
 * user they mention. Apart from audit_log.id, no key column has a database default, so the
 * application must supply every key value.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <summary>Users, roles, sign-in tokens and codes, audit log and settings.</summary>
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261101000000_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The id here is the only column in this migration that the database fills in: an
            // identity-by-default column numbers rows itself but still accepts an explicit value.
            migrationBuilder.CreateTable(
                name: "audit_log",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint",
                nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    timestamp_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    action = table.Column<string>(type: "text",
                nullable: false),
                    user_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    user_name = table.Column<string>(type: "text",
                nullable: true),
                    entity_type = table.Column<string>(type: "text",
                nullable: true),
                    entity_id = table.Column<string>(type: "text",
                nullable: true),
                    details = table.Column<string>(type: "text",
                nullable: true),
                    ip_address = table.Column<string>(type: "text",
                nullable: true)
                },
                constraints: table =>
                {
                    // user_id and user_name are plain nullable columns with no foreign key, so an
                    // entry can record an action with no signed-in user, and it stays after the
                    // user it names is deleted.
                    table.PrimaryKey("pk_audit_log", x => x.id);
                });

            // Role ids are uuids supplied by the application. code gets a unique index further
            // down, so two roles may share a name but never a code.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    code = table.Column<string>(type: "text",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    is_system = table.Column<bool>(type: "boolean",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_roles", x => x.id);
                });

            // A plain key/value store keyed by the text key itself; both columns are non-null
            // text, so any other kind of value is stored as text.
            migrationBuilder.CreateTable(
                name: "settings",
                columns: table => new
                {
                    key = table.Column<string>(type: "text",
                nullable: false),
                    value = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_settings", x => x.key);
                });

            // Lookups by login name and email go through normalized_user_name and
            // normalized_email, which get unique indexes at the end of Up; user_name and email are
            // stored alongside without a constraint. Lockout, failed-login, forced password change
            // and approval state are all columns on the user row itself.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    user_name = table.Column<string>(type: "text",
                nullable: false),
                    normalized_user_name = table.Column<string>(type: "text",
                nullable: false),
                    full_name = table.Column<string>(type: "text",
                nullable: false),
                    password_hash = table.Column<string>(type: "text",
                nullable: false),
                    email = table.Column<string>(type: "text",
                nullable: true),
                    normalized_email = table.Column<string>(type: "text",
                nullable: true),
                    phone = table.Column<string>(type: "text",
                nullable: true),
                    email_verified_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    recovery_code_hash = table.Column<string>(type: "text",
                nullable: true),
                    must_change_password = table.Column<bool>(type: "boolean",
                nullable: false),
                    password_reset_requested_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    failed_login_count = table.Column<int>(type: "integer",
                nullable: false),
                    lockout_end_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    last_login_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    preferred_language = table.Column<string>(type: "text",
                nullable: true),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false),
                    is_pending_approval = table.Column<bool>(type: "boolean",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_users", x => x.id);
                });

            // One row per permission granted to a role. The composite primary key stops a role
            // from holding the same permission twice, and deleting the role deletes its rows.
            migrationBuilder.CreateTable(
                name: "role_permission",
                columns: table => new
                {
                    role_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    permission = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_role_permission", x => new { x.role_id, x.permission });
                    table.ForeignKey(
                        name: "fk_role_permission_roles_role_id",
                        column: x => x.role_id,
                        principalTable: "roles",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // user_id is nullable, so a challenge can exist with only an email and no user row.
            // When it does point at a user, the cascade removes the challenge along with that
            // user. The code is kept only as code_hash, next to per-challenge send and attempt
            // counters.
            migrationBuilder.CreateTable(
                name: "otp_challenges",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    user_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    purpose = table.Column<string>(type: "text",
                nullable: false),
                    email = table.Column<string>(type: "text",
                nullable: true),
                    language = table.Column<string>(type: "text",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    expires_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    code_hash = table.Column<string>(type: "text",
                nullable: false),
                    last_sent_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    send_count = table.Column<int>(type: "integer",
                nullable: false),
                    attempts = table.Column<int>(type: "integer",
                nullable: false),
                    used_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_otp_challenges", x => x.id);
                    table.ForeignKey(
                        name: "fk_otp_challenges_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // user_id is required here, and deleting the user deletes the user's tokens through
            // the cascade.
            migrationBuilder.CreateTable(
                name: "refresh_tokens",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    user_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    token_hash = table.Column<string>(type: "text",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    expires_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    revoked_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_refresh_tokens", x => x.id);
                    table.ForeignKey(
                        name: "fk_refresh_tokens_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The token hash is unique only per user, through the composite index on (user_id,
            // token_hash) below. That index begins with user_id, so it also serves lookups by
            // user, and no separate user_id index is created for this table.
            migrationBuilder.CreateTable(
                name: "trusted_devices",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    user_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    token_hash = table.Column<string>(type: "text",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    last_used_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    user_agent = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_trusted_devices", x => x.id);
                    table.ForeignKey(
                        name: "fk_trusted_devices_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles. The composite key (user_id, role_id) forbids
            // assigning one role twice, and deleting either the user or the role removes the link.
            migrationBuilder.CreateTable(
                name: "user_role",
                columns: table => new
                {
                    user_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    role_id = table.Column<Guid>(type: "uuid",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_user_role", x => new { x.user_id, x.role_id });
                    table.ForeignKey(
                        name: "fk_user_role_roles_role_id",
                        column: x => x.role_id,
                        principalTable: "roles",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_user_role_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index a referencing column on its own. Foreign-key columns used
            // for lookups or cascades therefore get explicit indexes, here and for
            // refresh_tokens.user_id.
            migrationBuilder.CreateIndex(
                name: "ix_otp_challenges_user_id",
                table: "otp_challenges",
                column: "user_id");

            // Unique across all users, so a presented token's hash identifies at most one row.
            migrationBuilder.CreateIndex(
                name: "ix_refresh_tokens_token_hash",
                table: "refresh_tokens",
                column: "token_hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_refresh_tokens_user_id",
                table: "refresh_tokens",
                column: "user_id");

            migrationBuilder.CreateIndex(
                name: "ix_roles_code",
                table: "roles",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_trusted_devices_user_id_token_hash",
                table: "trusted_devices",
                columns: new[] { "user_id", "token_hash" },
                unique: true);

            // The primary key of user_role begins with user_id and cannot serve lookups by role.
            // This index covers role_id, which the cascade from roles also uses.
            migrationBuilder.CreateIndex(
                name: "ix_user_role_role_id",
                table: "user_role",
                column: "role_id");

            // normalized_email is nullable. A PostgreSQL unique index treats NULLs as distinct by
            // default, so any number of users may have no email, while two users can never share
            // one.
            migrationBuilder.CreateIndex(
                name: "ix_users_normalized_email",
                table: "users",
                column: "normalized_email",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_users_normalized_user_name",
                table: "users",
                column: "normalized_user_name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables holding foreign keys go first, from user_role through role_permission, then
            // users, settings, roles and audit_log. Dropping users or roles while referencing
            // tables still exist would fail.
            migrationBuilder.DropTable(
                name: "user_role");

            migrationBuilder.DropTable(
                name: "trusted_devices");

            migrationBuilder.DropTable(
                name: "refresh_tokens");

            migrationBuilder.DropTable(
                name: "otp_challenges");

            migrationBuilder.DropTable(
                name: "role_permission");

            migrationBuilder.DropTable(
                name: "users");

            migrationBuilder.DropTable(
                name: "settings");

            migrationBuilder.DropTable(
                name: "roles");

            migrationBuilder.DropTable(
                name: "audit_log");
        }
    }
}
