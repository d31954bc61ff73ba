#pragma warning disable 612, 618
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Norvalix.Core.Enums;
using Norvalix.Core.Services;

#nullable disable

namespace Norvalix.Api.Data.Migrations { partial class NorvalixDbContextModelSnapshot : ModelSnapshot {
        /// <summary>
        /// Keep this constructor parameterless, because the migrations tooling creates the snapshot
        /// by reflection without arguments.
        /// </summary>
        public NorvalixDbContextModelSnapshot()
        {
        }
    } }
