using System.Collections.Generic;
using System.Linq;
using WelriLix.Data;
using WelriLix.Models;

namespace WelriLix.Helpers
{
    /// <summary>Turns the database's class and driver rows into the screens' models.</summary>
    public static class DatabaseModelMapper
    {
        public static List<RaceClass> LoadClasses(IDataService db) =>
            db.GetClasses().Select(c => new RaceClass
            {
                Name = c.Name,
                MinET = c.MinET,
                MaxET = c.MaxET,
                TreeType = c.TreeType,
                LadderSeed = c.LadderSeed,
                MaxLosses = c.MaxLosses,
                QuickType = c.QuickType,
                CSelimType = c.CSelimType,
                ClassIndex = c.ClassIndex,
                LadderSort = c.LadderSort,
                AutostartType = c.AutostartType,
                AutostartSTG = c.AutostartSTG,
                AutostartGO = c.AutostartGO,
                AutostartOUT = c.AutostartOUT,
                RaceLength = c.RaceLength,
                Crosstalk = c.Crosstalk,
            }).ToList();

        /// <summary>GetDrivers already leaves soft-deleted drivers out.</summary>
        public static List<Driver> LoadDrivers(IDataService db) =>
            db.GetDrivers().Select(d => new Driver
            {
                DbId = d.Id,
                ClassName = d.Class?.Name ?? string.Empty,
                Number = d.Number,
                Name = d.Name,
                DialIn = d.DialIn,
                IsActive = d.IsActive,
                Custom1 = d.Custom1,
                Custom2 = d.Custom2,
                Custom3 = d.Custom3,
                Custom4 = d.Custom4,
                Custom5 = d.Custom5,
                Custom6 = d.Custom6,
                Custom7 = d.Custom7,
                Custom8 = d.Custom8,
                Custom9 = d.Custom9,
                PhotoPath = d.PhotoPath ?? string.Empty,
            }).ToList();
    }
}
