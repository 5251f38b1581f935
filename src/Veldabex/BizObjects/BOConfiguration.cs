using System;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Settings by key: global ones, and those of one mandator.
    /// </summary>
    public class BOConfiguration
    {
        public static BOConfiguration Instance { get; } = new BOConfiguration();

        public string GetConfiguration(string key)
        {
            return Database.Scalar("select value from configuration where key = @p0 and mandatorid is null", key) as string;
        }

        public string GetConfiguration(string key, Guid mandatorId)
        {
            return Database.Scalar("select value from configuration where key = @p0 and mandatorid = @p1", key, mandatorId) as string;
        }

        public void SetConfiguration(string key, string value, Guid mandatorId)
        {
            if (Database.Execute("update configuration set value = @p2 where key = @p0 and mandatorid = @p1", key, mandatorId, value) == 0)
            {
                Database.Execute("insert into configuration (key, mandatorid, value) values (@p0, @p1, @p2)", key, mandatorId, value);
            }
        }
    }
}
