using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Model.AdminTool
{
    /// <summary>
    /// A user as the admin tool edits it: loaded by InitPageData, written by Save.
    /// </summary>
    public class UserModel
    {
        public int UserID { get; set; }

        public string Logon { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string JobTitle { get; set; }

        public string Department { get; set; }

        public string MobilePhone { get; set; }

        public Guid AzureId { get; set; }

        public AppUser.UserStatus UserStatus { get; set; }

        public DateTime? UserStatusStart { get; set; }

        public BOUser.ContactData BusinessContact { get; set; } = new BOUser.ContactData();

        public Dictionary<Guid, OrganisationUnitPosition> OrganisationUnits { get; set; } = new Dictionary<Guid, OrganisationUnitPosition>();

        /// <summary>
        /// Loads the user UserID, with its organisation units where asked.
        /// </summary>
        public void InitPageData(AppUser currentUser, bool loadOrganisationUnits)
        {
            var row = BOUser.Select(UserID);
            Logon = DbUtil.GetColumnValue<string>(row, "logon");
            FirstName = DbUtil.GetColumnValue<string>(row, "firstname");
            LastName = DbUtil.GetColumnValue<string>(row, "lastname");
            Email = DbUtil.GetColumnValue<string>(row, "email");
            JobTitle = DbUtil.GetColumnValue<string>(row, "jobtitle");
            Department = DbUtil.GetColumnValue<string>(row, "department");
            MobilePhone = DbUtil.GetColumnValue<string>(row, "mobilephone");
            AzureId = DbUtil.GetColumnValue<Guid>(row, "azureid");
            UserStatus = (AppUser.UserStatus)DbUtil.GetColumnValue<int>(row, "userstatus");
            UserStatusStart = DbUtil.GetColumnValue<DateTime?>(row, "userstatusstart");
            BusinessContact = new BOUser.ContactData
            {
                Street = DbUtil.GetColumnValue<string>(row, "street"),
                ZipCode = DbUtil.GetColumnValue<string>(row, "zipcode"),
                City = DbUtil.GetColumnValue<string>(row, "city"),
                Phone = DbUtil.GetColumnValue<string>(row, "phone"),
                CountryValue = (BOUser.ContactData.Country)Enum.Parse(typeof(BOUser.ContactData.Country), DbUtil.GetColumnValue<string>(row, "country") ?? "None")
            };
            if (loadOrganisationUnits)
            {
                OrganisationUnits = Database.Query("select organisationunitid, position from userorganisationunit where userid = @p0", UserID)
                    .AsEnumerable()
                    .ToDictionary(unit => unit.Field<Guid>(0), unit => (OrganisationUnitPosition)unit.Field<int>(1));
            }
        }

        /// <summary>
        /// Inserts a new user (UserID 0) into the mandator of currentUser, or updates the user;
        /// its organisation units are replaced by OrganisationUnits.
        /// </summary>
        public void Save(AppUser currentUser)
        {
            var values = new object[]
            {
                UserID, currentUser.MandatorId, Logon, AzureId == Guid.Empty ? (object)null : AzureId, (int)UserStatus, UserStatusStart,
                FirstName, LastName, Email, JobTitle, Department, MobilePhone,
                BusinessContact.Street, BusinessContact.ZipCode, BusinessContact.City, BusinessContact.Phone, BusinessContact.CountryValue.ToString()
            };
            if (UserID == 0)
            {
                UserID = (int)Database.Scalar("insert into users (mandatorid, logon, azureid, userstatus, userstatusstart, "
                    + "firstname, lastname, email, jobtitle, department, mobilephone, street, zipcode, city, phone, country) "
                    + "values (@p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16) returning id", values);
            }
            else
            {
                Database.Execute("update users set logon = @p2, azureid = @p3, userstatus = @p4, userstatusstart = @p5, "
                    + "firstname = @p6, lastname = @p7, email = @p8, jobtitle = @p9, department = @p10, mobilephone = @p11, "
                    + "street = @p12, zipcode = @p13, city = @p14, phone = @p15, country = @p16 where id = @p0", values);
            }
            Database.Execute("delete from userorganisationunit where userid = @p0", UserID);
            foreach (var unit in OrganisationUnits)
            {
                Database.Execute("insert into userorganisationunit (userid, organisationunitid, position) values (@p0, @p1, @p2)", UserID, unit.Key, (int)unit.Value);
            }
        }
    }
}
