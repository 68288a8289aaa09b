/*
 * Overwrites database settings for one test and restores them on Dispose. Arguments come in name,
 * value, enabled triples; each setting's current pair from sql.Get is saved before Update writes
 * the new one.
 */
using System;
using System.Collections.Generic;
using eKasaRestServer;

namespace Tests
{
    /// <summary>
    /// Sets settings for one test; Dispose puts the earlier values back.
    /// </summary>
    class TestSettings : IDisposable
    {
        readonly SQLDriver sql;
        readonly List<Tuple<string, string[]>> saved = new List<Tuple<string, string[]>>();

        public TestSettings(SQLDriver sql, params string[] nameValueEnabled)
        {
            this.sql = sql;
            // Steps by three, so the argument count must be a multiple of three.
            for (int i = 0; i < nameValueEnabled.Length; i += 3)
            {
                saved.Add(Tuple.Create(nameValueEnabled[i], sql.Get(nameValueEnabled[i])));
                sql.Update(nameValueEnabled[i], nameValueEnabled[i + 1], nameValueEnabled[i + 2]);
            }
        }

        public void Dispose()
        {
            foreach (var setting in saved)
                sql.Update(setting.Item1, setting.Item2[0], setting.Item2[1]);
        }
    }
}
