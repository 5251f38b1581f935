using System;
using System.Data;
using System.Xml.Linq;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOMandator
    {
        public static DataTable GetActiveMandators()
        {
            return Database.Query("select id from mandator where active");
        }

        /// <summary>
        /// The mandator, or null where there is none with this id.
        /// </summary>
        public static Mandator GetMandator(Guid id)
        {
            var rows = Database.Query("select * from mandator where id = @p0", id).Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var row = rows[0];
            return new Mandator
            {
                Id = id,
                Name = DbUtil.GetColumnValue<string>(row, "name"),
                BaseVeldabexUrl = DbUtil.GetColumnValue<string>(row, "baseveldabexurl"),
                AzureSync = XDocument.Parse(DbUtil.GetColumnValue<string>(row, "azuresync")),
                ScriptUser = new AppUser { UserID = DbUtil.GetColumnValue<int>(row, "scriptuserid"), MandatorId = id },
                DefaultOrganisationUnit = DbUtil.GetColumnValue<Guid>(row, "defaultorganisationunit")
            };
        }
    }

    public class Mandator
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string BaseVeldabexUrl { get; set; }

        /// <summary>
        /// The Azure sync configuration: RoleMapping, ClaimMapping and CountryMapping elements.
        /// </summary>
        public XDocument AzureSync { get; set; }

        /// <summary>
        /// The user that the mandator's jobs act as.
        /// </summary>
        public AppUser ScriptUser { get; set; }

        public Guid DefaultOrganisationUnit { get; set; }
    }
}
