/*
 * Checks DbMysql one behaviour per test against the live database. Each test opens its own IDb and
 * writes through it. It then verifies the result either through the same IDb or through Scalar,
 * which reads the tables directly on a separate connection. The period tests share WithPeriod,
 * which records the add and delete counters kept in the periodNo 0 rows, runs the test body, then
 * deletes the period and writes both counters back. Rows carry a dbtest prefix or fixed TDB
 * serials, and each test deletes its rows in finally, so a failed assertion still removes them.
 */
using System;
using System.Configuration;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace ValtaVex.Tests
{
    /// <summary>
    /// Runs DbMysql against the MariaDB database of App.config's db_string, loaded from db/schema.sql.
    /// Each test removes the rows it adds and puts back the period counters it moves.
    /// </summary>
    public class DbTests
    {
        /// <summary>
        /// The same connection string opens both DbMysql and Scalar's direct connections, so both
        /// see the same tables.
        /// </summary>
        static readonly string connString = ConfigurationManager.AppSettings["db_string"];

        /// <summary>
        /// Fails the test at once if the connection cannot be opened.
        /// </summary>
        static IDb OpenDb()
        {
            IDb db = new DbMysql(connString);
            Assert.True(db.Open());
            return db;
        }

        /// <summary>
        /// Runs one statement on a fresh connection outside DbMysql and returns the first column of
        /// the first row, or null. It also runs the tests' inserts, updates and deletes, whose
        /// result is ignored.
        /// </summary>
        static object Scalar(string sql)
        {
            using (var conn = new MySqlConnection(connString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                    return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// A period with fixed dates and two session times. Only the number and name vary, so the
        /// update tests can tell which fields changed.
        /// </summary>
        static Period NewPeriod(int periodNo, string name)
        {
            return new Period
            {
                name = name, periodNo = periodNo, nextPeriodNo = 0,
                dateStart = new DateTime(2026, 1, 1), dateEnd = new DateTime(2026, 12, 31),
                time1Start = "08:00", time1End = "12:00", time2Start = "13:00", time2End = "18:00", time3Start = "00:00", time3End = "00:00",
                weekDays = "1111100", monthTimes = 0, dayTimes = 2, time1Times = 1, time2Times = 1, time3Times = 0
            };
        }

        /// <summary>
        /// Adds a period, hands it to body, then deletes it and restores both period counters.
        /// </summary>
        static void WithPeriod(IDb db, Action<Period, int> body)
        {
            // The periodNo 0 rows hold the add and delete counters. They are read before the add
            // so the finally block can put them back.
            object add = Scalar("select addIndex from t_period where periodNo=0");
            object del = Scalar("select addIndex from t_period_del where periodNo=0");
            // Takes a free number so the new period never clashes with a stored one.
            int periodNo = db.getUnUsedPeriodNo();
            Assert.True(db.addPeriod(NewPeriod(periodNo, "dbtest period")));
            // Single both finds the new row's id and fails if the number was stored twice.
            Period added = db.getPeriods().Single(p => p.periodNo == periodNo);
            try
            {
                // body receives the add counter as it stood before this period was added.
                body(added, int.Parse(add.ToString()));
            }
            finally
            {
                // Deletes the period and any deletion row under its number, then sets both
                // counters back to the values read at the start.
                db.deletePeriod(added.id);
                Scalar("delete from t_period_del where periodNo=" + periodNo);
                Scalar("update t_period set addIndex=" + add + " where periodNo=0");
                Scalar("update t_period_del set addIndex=" + del + " where periodNo=0");
            }
        }

        [Fact]
        public void DeviceSerialsMatchExactlyAndKeyIndexesAreCounted()
        {
            const string serial = "TDB01";
            using (IDb db = OpenDb())
            {
                // The serial is upper case so the case check below means something.
                db.addDevice("dbtest", serial, "123456", 1, "AABBCCDDEEFF", "", 0, "127.0.0.1");
                try
                {
                    // Serial lookup must match case, so the lower-case form is not found.
                    Assert.True(db.isExistsDevice(serial, true));
                    Assert.False(db.isExistsDevice("tdb01", true));
                    Assert.True(db.addDeviceKey(serial, 0x1234, 0x1234, Constants.key_type, new DateTime(2030, 1, 1), 0));
                    long addIndex = 0, delIndex = 0;
                    // Stores 1 as the add index, which getFileDownIndex must then return in
                    // addIndex.
                    db.setFileDownIndex(serial, 1, 1, 0);
                    db.getFileDownIndex(serial, 1, ref addIndex, ref delIndex);
                    Assert.Equal(1, addIndex);
                    Assert.True(db.deleteDeviceKey(serial, 0x1234, Constants.key_type, true));
                    // Deleting the key must count one lost member for the device.
                    Assert.Equal(1, db.getMembersLostCount(serial, 1, 0));
                }
                finally
                {
                    db.deleteDevice(serial);
                }
            }
        }

        [Fact]
        public void KeyNameCounterEndsAtTheNewestIndex()
        {
            using (IDb db = OpenDb())
            {
                db.addDevice("dbtest names", "TDB04", "1", 4, "", "", 0, "127.0.0.1");
                try
                {
                    Assert.True(db.addDeviceKeyName("TDB04", 0x66, MessageType.Text, "dbtest"));
                    Assert.True(db.addDeviceKeyName("TDB04", 0x67, MessageType.Text, "dbtest"));
                    // After two names are added, the device's add3 counter must equal the highest
                    // addIndex among its message rows.
                    Assert.Equal(Scalar("select max(addIndex) from mqtt_device_user_message where serial='TDB04'").ToString(), Scalar("select add3 from mqtt_device where serial='TDB04'").ToString());
                }
                finally
                {
                    db.deleteDevice("TDB04");
                }
            }
        }

        [Fact]
        public void UpdatingAPlanKeepsAListedPersonWhoseDepartmentLeftIt()
        {
            using (IDb db = OpenDb())
            {
                int groupId = db.addGroup(new GroupAdd { group_name = "dbtest plan group", group_no = "G8" });
                // The person belongs to the group.
                int consumerId = db.addConsumer(new ConsumerAdd { consumer_no = "DBT-2", consumer_name = "dbtest planned", card_no = 87650010, group_id = groupId, begin_date = "2026-01-01", end_date = "2026-12-31" });
                // The plan lists both the group and the person by id, so it reaches the person
                // twice.
                var plan = new AttArrange { name = "dbtest plan", order_id = 1, workingday = "1,2,3,4,5", holiday = "", depart = groupId.ToString(), employee = consumerId.ToString() };
                try
                {
                    Assert.True(db.addAttArrange(plan));
                    plan.depart = "";
                    // The group is taken off the plan while the person stays listed. The person's
                    // arrange_id must therefore still name the plan.
                    Assert.True(db.updateAttArrange(plan.id, plan, groupId.ToString(), ""));
                    Assert.Equal(plan.id.ToString(), Scalar("select arrange_id from t_consumer where id=" + consumerId).ToString());
                }
                finally
                {
                    db.deleteAttArrange(plan.id);
                    db.deleteConsumer(consumerId);
                    db.deleteGroup(groupId);
                }
            }
        }

        [Fact]
        public void RenumberingAPeriodFreesAndStampsTheOldNumber()
        {
            // Declared outside the lambda so the outer finally can reach both numbers.
            int oldNo = 0, newNo = 0;
            using (IDb db = OpenDb())
            {
                try
                {
                    WithPeriod(db, (added, counter) =>
                    {
                        oldNo = added.periodNo;
                        // Any free number other than the current one will do.
                        newNo = db.getUnUsedPeriodNos().First(n => n != oldNo);
                        Assert.True(db.updatePeriod(added.id, NewPeriod(newNo, "dbtest renumbered")));
                        // After renumbering, the old number is free again and the new one is in
                        // use.
                        Assert.Contains(oldNo, db.getUnUsedPeriodNos());
                        Assert.DoesNotContain(newNo, db.getUnUsedPeriodNos());
                        // The old number's deletion row must carry the current delete counter.
                        Assert.Equal(Scalar("select addIndex from t_period_del where periodNo=0"), Scalar("select addIndex from t_period_del where periodNo=" + oldNo));
                    });
                }
                finally
                {
                    // WithPeriod knows only the first number. These lines reset that number's flag
                    // in t_period_nos and remove any deletion row under the new number.
                    Scalar("update t_period_nos set used=0 where periodNo=" + oldNo);
                    Scalar("delete from t_period_del where periodNo=" + newNo);
                }
            }
        }

        [Fact]
        public void UpdateReadsTheVersionUnderADecimalCommaCulture()
        {
            // Saved so the thread's culture is restored even if update throws.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            using (IDb db = OpenDb())
            {
                // French formatting uses a comma as the decimal separator. update must still read
                // the version under it.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                try
                {
                    // The test passes as long as this call returns without an exception.
                    db.update();
                }
                finally
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void PeriodsGroupsAndConsumersReturnWhatWasStored()
        {
            using (IDb db = OpenDb())
            {
                WithPeriod(db, (added, counter) =>
                {
                    Period p = db.getPeriod(added.id);
                    Assert.Equal("dbtest period", p.name);
                    Assert.Equal(new DateTime(2026, 12, 31), p.dateEnd);
                    Assert.Equal("13:00", p.time2Start);
                    Assert.Equal(2, p.dayTimes);
                    // An added period's number is no longer offered as unused.
                    Assert.DoesNotContain(added.periodNo, db.getUnUsedPeriodNos());
                    Assert.True(db.updatePeriod(added.id, NewPeriod(added.periodNo, "dbtest renamed")));
                    Assert.Equal("dbtest renamed", db.getPeriod(added.id).name);
                    // Updating without changing the number still stamps that number's deletion row
                    // with the current delete counter.
                    Assert.Equal(Scalar("select addIndex from t_period_del where periodNo=0"), Scalar("select addIndex from t_period_del where periodNo=" + added.periodNo));
                });

                // A positive id from addGroup is how success is reported.
                int groupId = db.addGroup(new GroupAdd { group_name = "dbtest group", group_no = "G7" });
                Assert.True(groupId > 0);
                int consumerId = db.addConsumer(new ConsumerAdd
                {
                    consumer_no = "DBT-1", consumer_name = "dbtest person", card_no = 87654321, group_id = groupId,
                    begin_date = "2026-01-01", end_date = "2026-12-31", periodNo = 3
                });
                try
                {
                    Assert.True(consumerId > 0);
                    Assert.Equal("G7", db.getGroups(groupId.ToString()).Single().group_no);
                    Assert.Equal("dbtest group", db.getGroupNames(groupId.ToString()));
                    Assert.Equal("dbtest person", db.getConsumerNames(consumerId.ToString()));
                    // The card number, end date and period number must come back exactly as they
                    // were stored.
                    Consumer c = db.getConsumers(consumerId.ToString()).Single();
                    Assert.Equal(87654321, c.card_no);
                    Assert.Equal("2026-12-31", c.end_date);
                    Assert.Equal(3, c.periodNo);
                    // getConsumersByGroup must return just this person for the new group.
                    Assert.Equal(consumerId, db.getConsumersByGroup(groupId.ToString()).Single().id);
                }
                finally
                {
                    db.deleteConsumer(consumerId);
                    db.deleteGroup(groupId);
                }
            }
        }

        [Fact]
        public void AnEmptyConsumerNumberDoesNotClashWithAVisitor()
        {
            using (IDb db = OpenDb())
            {
                int visitorId = db.addVisitor(new Visitor { consumer_name = "dbtest visitor", card_no = 87650001, mobile = "", begin_date = "2026-01-01", end_date = "2026-12-31" });
                int noNumberId = db.addConsumer(new ConsumerAdd { consumer_no = null, consumer_name = "dbtest no number", card_no = 87650003, begin_date = "2026-01-01", end_date = "2026-12-31" });
                int consumerId = db.addConsumer(new ConsumerAdd { consumer_no = "", consumer_name = "dbtest person", card_no = 87650002, begin_date = "2026-01-01", end_date = "2026-12-31" });
                try
                {
                    Assert.True(visitorId > 0);
                    // Ids grow in insertion order, which shows each insert succeeded: the visitor,
                    // then a person with a null number, then a person with an empty number.
                    Assert.True(noNumberId > visitorId);
                    Assert.True(consumerId > noNumberId);
                }
                finally
                {
                    // The visitor is removed through deleteConsumer as well.
                    db.deleteConsumer(visitorId);
                    db.deleteConsumer(consumerId);
                    db.deleteConsumer(noNumberId);
                }
            }
        }

        static IDCard NewIDCard(string name, string idcardNo, string address)
        {
            return new IDCard
            {
                name = name, idcardNo = idcardNo, address = address, idcardUID = "", issueOffice = "", photo = "",
                birthday = new DateTime(1990, 1, 1), expiresStart = new DateTime(2020, 1, 1), expiresEnd = new DateTime(2040, 1, 1)
            };
        }

        [Fact]
        public void IDCardsAreStoredEncryptedAndReadBackPlain()
        {
            using (IDb db = OpenDb())
            {
                try
                {
                    Assert.True(db.addIDCard(NewIDCard("dbtest card 1", "110101199001011234", "北京市东城区1号")));
                    Assert.True(db.addIDCard(NewIDCard("dbtest card 2", "110101199001015678", "Road 2")));
                    // A second card with the same ID number is refused.
                    Assert.False(db.addIDCard(NewIDCard("dbtest card 3", "110101199001011234", "Road 3")));
                    // No stored row may hold the plain ID number prefix or the plain address,
                    // which shows both columns are stored encrypted.
                    Assert.Equal(0L, Scalar("select count(*) from t_idcard where idcardNo like '1101%' or address='Road 2'"));
                    var cards = db.getIDCards().Where(c => c.name.StartsWith("dbtest")).OrderBy(c => c.name).ToList();
                    // When read back, the cards give the plain values, sorted by name.
                    Assert.Equal(new[] { "110101199001011234", "110101199001015678" }, cards.Select(c => c.idcardNo));
                    Assert.Equal(new[] { "北京市东城区1号", "Road 2" }, cards.Select(c => c.address));
                }
                finally
                {
                    // Removes every card from this test, including any row the refused add might
                    // have left.
                    Scalar("delete from t_idcard where name like 'dbtest%'");
                }
            }
        }

        [Fact]
        public void CopyDeviceKeysReadsTheTargetIdThroughGetColumn()
        {
            using (IDb db = OpenDb())
            {
                db.addDevice("dbtest from", "TDB02", "1", 2, "", "", 0, "127.0.0.1");
                int toId = db.addDevice("dbtest to", "TDB03", "1", 3, "", "", 0, "127.0.0.1");
                try
                {
                    Assert.True(db.addDeviceKey("TDB02", 0x55, 0x55, Constants.key_type, new DateTime(2030, 1, 1), 0));
                    db.copyDeviceKeys("TDB02", "TDB03");
                    Assert.True(db.isExistsDeviceKey("TDB03", 0x55, Constants.key_type, true));
                    // The copied key's deviceId must be the id that addDevice returned for the
                    // target.
                    Assert.Equal(toId.ToString(), Scalar("select deviceId from mqtt_device_key where serial='TDB03'").ToString());
                }
                finally
                {
                    db.deleteDevice("TDB02");
                    db.deleteDevice("TDB03");
                }
            }
        }

        [Fact]
        public void PeriodsAddLeavesOutTheCounterRow()
        {
            using (IDb db = OpenDb())
            {
                WithPeriod(db, (added, counter) =>
                {
                    // Starting from the counter as it stood before the add, only the new period
                    // comes back and the counter row is not listed. maxIndex then moves on by
                    // exactly one.
                    long maxIndex = counter;
                    var list = db.getPeriodsAdd(ref maxIndex, 10);
                    Assert.Equal(added.periodNo, list.Single().periodNo);
                    Assert.Equal(counter + 1, maxIndex);
                });
            }
        }

        [Fact]
        public void MqttUserPasswordMatchesWithItsCase()
        {
            // The user is inserted directly because IDb is only used here to check it.
            Scalar("insert into mqtt_user(username,password) values('dbtest user','Secret1')");
            try
            {
                using (IDb db = OpenDb())
                {
                    Assert.True(db.isExistsUser("dbtest user", "Secret1"));
                    // The password comparison is case-sensitive, so the lower-case form fails.
                    Assert.False(db.isExistsUser("dbtest user", "secret1"));
                }
            }
            finally
            {
                Scalar("delete from mqtt_user where username='dbtest user'");
            }
        }

        [Fact]
        public void UpdateGroupRenamesOnlyTheGivenGroup()
        {
            using (IDb db = OpenDb())
            {
                int id1 = db.addGroup(new GroupAdd { group_name = "dbtest group 1", group_no = "G1" });
                int id2 = db.addGroup(new GroupAdd { group_name = "dbtest group 2", group_no = "G2" });
                try
                {
                    // Only id1 is renamed, and the other group must keep its name.
                    Assert.True(db.updateGroup(new GroupAdd { id = id1, group_name = "dbtest group 1b", group_no = "G1" }));
                    Assert.Equal("dbtest group 1b", db.getGroupNames(id1.ToString()));
                    Assert.Equal("dbtest group 2", db.getGroupNames(id2.ToString()));
                }
                finally
                {
                    db.deleteGroup(id1);
                    db.deleteGroup(id2);
                }
            }
        }

        [Fact]
        public void DeviceEditStoresTheKeyType()
        {
            const string serial = "TDB04";
            using (IDb db = OpenDb())
            {
                db.addDevice("dbtest device", serial, "1", 4, "", "k1", 0, "127.0.0.1");
                try
                {
                    // The row id is read directly because updateDevice takes it as its first
                    // argument.
                    int sourceId = int.Parse(Scalar("select id from t_device where serial='" + serial + "'").ToString());
                    // The key type changes from 0 to 1 along with the key text.
                    db.updateDevice(sourceId, "dbtest device", 0, serial, "1", 4, "", "k2", 1, "127.0.0.1");
                    Assert.Equal(1, db.getDevice(serial).btkey_type);
                }
                finally
                {
                    db.deleteDevice(serial);
                }
            }
        }

        [Fact]
        public void CopyDeviceKeysToAnUnknownSerialLeavesTheConnectionUsable()
        {
            using (IDb db = OpenDb())
            {
                // The target serial has no device, so the copy must throw and must not create a
                // device for it.
                Assert.ThrowsAny<Exception>(() => db.copyDeviceKeys("TDB02", "TDB05", new long[] { 0x55 }));
                // The same IDb must answer this query afterwards, so the failed copy must not
                // leave the connection unusable.
                Assert.False(db.isExistsDevice("TDB05", true));
            }
        }
    }
}
