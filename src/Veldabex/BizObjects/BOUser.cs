using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOUser
    {
        /// <summary>
        /// The id of the user with this Azure id, or null.
        /// </summary>
        public static int? GetUserIdByExternalId(Guid? azureId)
        {
            return azureId == null ? null : Database.Scalar("select id from users where azureid = @p0", azureId.Value) as int?;
        }

        public static int? GetUserIdFromUsername(string logon, Guid mandatorId)
        {
            return Database.Scalar("select id from users where logon = @p0 and mandatorid = @p1", logon, mandatorId) as int?;
        }

        /// <summary>
        /// The user's row (its role id in SecurityID), or null.
        /// </summary>
        public static DataRow Select(int userId)
        {
            var rows = Database.Query("select * from users where id = @p0", userId).Rows;
            return rows.Count == 0 ? null : rows[0];
        }

        public static void AssignRole(int userId, int roleId)
        {
            Database.Execute("update users set securityid = @p1 where id = @p0", userId, roleId);
        }

        public static class UserViewComparer
        {
            /// <summary>
            /// Two users are equal when every value they hold is, organisation units included.
            /// </summary>
            public static bool Equals(UserModel x, UserModel y)
            {
                return JToken.DeepEquals(JObject.FromObject(x), JObject.FromObject(y));
            }
        }

        public class ContactData
        {
            public string Street { get; set; }

            public string ZipCode { get; set; }

            public string City { get; set; }

            public string Phone { get; set; }

            public Country CountryValue { get; set; }

            /// <summary>
            /// ISO 3166 country codes.
            /// </summary>
            public enum Country
            {
                None,
                AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ,
                BA, BB, BD, BE, BF, BG, BH, BI, BJ, BL, BM, BN, BO, BQ, BR, BS, BT, BV, BW, BY, BZ,
                CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ,
                DE, DJ, DK, DM, DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM, FO, FR,
                GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS, GT, GU, GW, GY,
                HK, HM, HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP,
                KE, KG, KH, KI, KM, KN, KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY,
                MA, MC, MD, ME, MF, MG, MH, MK, ML, MM, MN, MO, MP, MQ, MR, MS, MT, MU, MV, MW, MX, MY, MZ,
                NA, NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM,
                PA, PE, PF, PG, PH, PK, PL, PM, PN, PR, PS, PT, PW, PY, QA, RE, RO, RS, RU, RW,
                SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ,
                TC, TD, TF, TG, TH, TJ, TK, TL, TM, TN, TO, TR, TT, TV, TW, TZ,
                UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI, VN, VU, WF, WS, YE, YT, ZA, ZM, ZW
            }
        }
    }
}
