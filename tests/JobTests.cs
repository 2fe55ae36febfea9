// Each test issues the SQL of one job of src/MainWindow.xaml.cs as that job issues it (the same text,
// parameters and reader calls) against src/cuerpovoluntarios.sql, loaded into the server on localhost.
using System;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace CuerpoVoluntarios.Tests
{
    /// <summary>
    /// Built once by xUnit for the JobTests class, before its first test, so every test in the
    /// class shares one database freshly built from the script.
    /// </summary>
    public class DatabaseFixture
    {
        /// <summary>
        /// Connects without naming a database, because the database it works on is dropped here and
        /// created again by the script.
        /// </summary>
        public DatabaseFixture()
        {
            using (MySqlConnection conn = new MySqlConnection("server=localhost;userid=root;password="))
            {
                conn.Open();
                // Dropping first makes the script start from an empty server each run, so rows
                // left by an earlier run cannot change counts or ids.
                new MySqlCommand("DROP DATABASE IF EXISTS cuerpovoluntarios;", conn).ExecuteNonQuery();
                // MySqlScript runs the whole file statement by statement, which a single
                // MySqlCommand would not do for a multi-statement script.
                new MySqlScript(conn, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cuerpovoluntarios.sql"))).Execute();
            }
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, but the fixture and the static counter below are
    /// shared, so tests see each other's rows and must not assume an empty table.
    /// </summary>
    public class JobTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// Same server and credentials as the fixture, now pointed at the database the script
        /// creates.
        /// </summary>
        private const string cs = @"server=localhost;userid=root;password=;database=cuerpovoluntarios";
        /// <summary>
        /// Static so that each call to CreateContract takes a caucho number no earlier call in this
        /// run has used, starting at 100, away from the fixed number 7 used by the duplicate test.
        /// </summary>
        private static int nextCaucho = 100;

        /// <summary>
        /// Takes the fixture only so that xUnit builds it; the database is reached through the
        /// connection string, not through this argument.
        /// </summary>
        public JobTests(DatabaseFixture database) { }

        /// <summary>
        /// Arguments alternate name and value, so their count must be even; an odd count throws
        /// when the last name has no value.
        /// </summary>
        private static MySqlCommand Command(MySqlConnection conn, string sql, params object[] nameValues)
        {
            MySqlCommand command = new MySqlCommand(sql, conn);
            // With name/value pairs "@a", 1, "@b", 2, the loop runs for i = 0 and i = 2 and adds
            // two parameters.
            for (int i = 0; i < nameValues.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
            return command;
        }

        /// <summary>
        /// Opens and disposes its own connection on each call, so calls never share a transaction;
        /// the helpers also use it for INSERT, UPDATE and DELETE and ignore the result.
        /// </summary>
        private static object Scalar(string sql, params object[] nameValues)
        {
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                // ExecuteScalar gives the first column of the first row, or null when there is no
                // row.
                return Command(conn, sql, nameValues).ExecuteScalar();
            }
        }

        /// <summary>
        /// The connection is never opened here: Fill opens and closes it around the query.
        /// </summary>
        private static DataTable Table(string sql, params object[] nameValues)
        {
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                DataSet ds = new DataSet();
                // The table is named "t" in the set, but callers reach it as the set's only table.
                new MySqlDataAdapter(Command(conn, sql, nameValues)).Fill(ds, "t");
                return ds.Tables[0];
            }
        }

        // MainWindow.FindUsername: true with the id of an enabled user; false with id -1 when disabled, 0 when unknown.
        private static bool FindUsername(string username, out int id, out bool admin)
        {
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                // Same text and parameter as the login job, so a username with quotes is passed as
                // a value, not as SQL.
                using (MySqlDataReader reader = Command(conn, "select * from users where username = @username ;", "@username", username).ExecuteReader())
                {
                    admin = false;
                    // Only the first matching row is ever looked at: each path inside the loop
                    // returns.
                    while (reader.Read())
                    {
                        // A disabled user stops the search at once with id -1 and admin left
                        // false.
                        if (!reader.GetBoolean(reader.GetOrdinal("enabled"))) { id = -1; return false; }
                        admin = reader.GetBoolean(reader.GetOrdinal("admin"));
                        id = reader.GetInt16(reader.GetOrdinal("id"));
                        Assert.NotEmpty(reader.GetString(reader.GetOrdinal("name")));
                        return true;
                    }
                }
                // Reached only when no row matched, which is how 0 marks an unknown username apart
                // from -1.
                id = 0;
                return false;
            }
        }

        /// <summary>
        /// Fails the calling test if the script's admin user is missing or disabled.
        /// </summary>
        private static int AdminId()
        {
            int id; bool admin;
            Assert.True(FindUsername("admin", out id, out admin));
            return id;
        }

        /// <summary>
        /// Passes id 0 as the job does, relying on the table to assign the next id; the user is
        /// created enabled.
        /// </summary>
        private static void AddUser(string name, string username)
        {
            DateTime now = DateTime.Now;
            // Parts are not zero-padded, so five past nine in the morning becomes 9:5.
            string created = String.Format(@"{0}-{1}-{2} {3}:{4}:{5}.{6}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
            Scalar("INSERT INTO users (id,name,username, created_date,enabled)  VALUES (0,@name,@username,@created_date,1);", "@name", name, "@username", username, "@created_date", created);
        }

        /// <summary>
        /// Convert.ToBoolean turns a null scalar (no row) into false and a nonzero id into true.
        /// </summary>
        private static bool FindCaucho(int numero) => Convert.ToBoolean(Scalar("select id from cauchos where num_caucho = " + numero + " ;"));

        private static uint AddCaucho(int numero)
        {
            Scalar(@"INSERT INTO cauchos (id,num_caucho)  VALUES (0," + numero + ");");
            // Reads the new id back by number; with duplicate numbers it returns whichever row the
            // server lists first.
            return Convert.ToUInt32(Scalar("select id from cauchos where num_caucho = " + numero + " ;"));
        }

        /// <summary>
        /// True when a caucho with this number is linked to a contract, that is, has a nonzero
        /// caucho_contrato_id.
        /// </summary>
        private static bool CheckEmptyCaucho(uint num_caucho) =>
            Convert.ToBoolean(Convert.ToInt16(Scalar("select COUNT(*) from cauchos where num_caucho = @num_caucho and caucho_contrato_id != 0;", "@num_caucho", num_caucho)));

        /// <summary>
        /// Parameters are added in a different order from the text; names, not positions, bind
        /// them.
        /// </summary>
        private static void InsertDonativo(uint contrato, decimal donativo, string comentario, DateTime? fecha, int user) =>
            Scalar("INSERT INTO cauchos_log (id, id_contrato, user,donativo,comment,fecha) VALUES (NULL, @contrato_caucho_id, @usuario ,@donativo,@comentario, @fecha);", "@usuario", user, "@donativo", donativo, "@comentario", comentario, "@contrato_caucho_id", contrato, "@fecha", fecha);

        // MainWindow.newSaveContract_Click on a new caucho: the procedure, the link and the first donation.
        private static uint CreateContract(out uint caucho_id, out uint num_caucho, string habitacion = "Hab 12")
        {
            // A number taken from the shared counter keeps this caucho unique within the run.
            num_caucho = (uint)nextCaucho++;
            caucho_id = AddCaucho((int)num_caucho);
            // A caucho just added is not yet linked, so this must be false here.
            Assert.False(CheckEmptyCaucho(num_caucho));
            uint id_contrato = 0;
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                MySqlCommand st = new MySqlCommand("InsertContratoNuevo", conn);
                st.CommandType = CommandType.StoredProcedure;
                st.Parameters.Add(new MySqlParameter("?cauchoID", caucho_id));
                st.Parameters.Add(new MySqlParameter("?userID", AdminId()));
                st.Parameters.Add(new MySqlParameter("?paciente", "Paciente " + num_caucho));
                st.Parameters.Add(new MySqlParameter("?telefono", "555-0101"));
                st.Parameters.Add(new MySqlParameter("?habitacion", habitacion));
                st.Parameters.Add(new MySqlParameter("?comment", ""));
                st.Parameters.Add(new MySqlParameter("?fecha_entrega", new DateTime(2026, 12, 1)));
                // The output parameter needs a starting value to be created; its Direction is set
                // before ExecuteNonQuery so the procedure's result can be read back.
                st.Parameters.Add(new MySqlParameter("?ContractID", id_contrato));
                st.Parameters["?ContractID"].Direction = ParameterDirection.Output;
                st.ExecuteNonQuery();
                // Read only after ExecuteNonQuery, since the procedure fills the output parameter
                // on return.
                id_contrato = Convert.ToUInt32(st.Parameters["?ContractID"].Value);

                // The procedure does not link the caucho here; this UPDATE does, and without it
                // CheckEmptyCaucho stays false and the caucho is counted as available.
                Command(conn, "UPDATE `cuerpovoluntarios`.`cauchos` SET `caucho_contrato_id` = @caucho_contract_id WHERE `cauchos`.`id` = @caucho_id;",
                    "@caucho_contract_id", id_contrato, "@caucho_id", caucho_id).ExecuteNonQuery();
            }
            // Every contract made here starts with one donation of 20, which later sums build on.
            InsertDonativo(id_contrato, 20m, "DEPOSITO INICIAL", DateTime.Now, AdminId());
            return id_contrato;
        }

        // MainWindow.tabNuevoCauchoLoad: the contract's donations, and the id and patient read from the contract.
        private static DataTable LoadContract(uint id_contrato, out uint loaded_id, out string paciente)
        {
            // Inner join keeps only donations whose user exists.
            DataTable log = Table("SELECT * FROM cauchos_log cl INNER JOIN users us ON cl.user=us.id WHERE cl.id_contrato = @id_contrato", "@id_contrato", id_contrato);
            loaded_id = 0; paciente = null;
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                // Only the joined columns are read; GetString throws on a null, so the loop below
                // also checks that those columns hold text.
                using (MySqlDataReader reader = Command(conn, "SELECT * FROM caucho_contrato cc INNER JOIN users us ON cc.user=us.id WHERE cc.id = @id_contrato", "@id_contrato", id_contrato).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The callers assert this equals the contract id, which checks that "id"
                        // resolves to the contract's column, not the user's.
                        loaded_id = reader.GetUInt16(reader.GetOrdinal("id"));
                        paciente = reader.GetString(reader.GetOrdinal("paciente"));
                        // Values are discarded: each read only has to succeed.
                        foreach (string column in new[] { "telefono", "comment", "habitacion", "name" })
                            reader.GetString(reader.GetOrdinal(column));
                    }
                }
            }
            return log;
        }

        private static string GetCauchoLocation(uint caucho_id)
        {
            DataTable rows = Table(@"SELECT * FROM cauchos ca INNER JOIN caucho_contrato cal ON cal.id =ca.caucho_contrato_id WHERE ca.id=@id ;", "@id", caucho_id);
            // The inner join drops cauchos with no matching contract, so an unlinked caucho gives
            // an empty string, not an error.
            return rows.Rows.Count > 0 ? (string)rows.Rows[0]["habitacion"] : "";
        }

        /// <summary>
        /// COUNT(*) comes back as a 64-bit value, hence the conversion.
        /// </summary>
        private static int Count(string sql) => Convert.ToInt32(Scalar(sql));

        [Fact]
        public void Login_TakesEnabledUserOnly()
        {
            int id; bool admin;
            Assert.True(FindUsername("admin", out id, out admin));
            Assert.True(id > 0);
            Assert.True(admin);

            // A disabled user with no id or date given, to take the -1 branch of FindUsername.
            Scalar("INSERT INTO users (name, username, enabled) VALUES ('Inactivo', 'inactivo', 0);");
            Assert.False(FindUsername("inactivo", out id, out admin));
            Assert.Equal(-1, id);

            Assert.False(FindUsername("nadie", out id, out admin));
            Assert.Equal(0, id);
        }

        [Fact]
        public void AddUser_CreatesEnabledVolunteer()
        {
            int id; bool admin;
            Assert.False(FindUsername("maria", out id, out admin));
            AddUser("Maria Perez", "maria");
            Assert.True(FindUsername("maria", out id, out admin));
            Assert.False(admin);
            Assert.NotEqual(AdminId(), id);
        }

        [Fact]
        public void UsersGrid_SavesEdits()
        {
            AddUser("Pedro Diaz", "pedro");
            MySqlConnection conn = new MySqlConnection(cs);
            MySqlDataAdapter users_adp = new MySqlDataAdapter(new MySqlCommand("select id,name,admin,enabled,username from users;", conn));
            DataSet ds = new DataSet();
            users_adp.Fill(ds, "LoadDataBinding");
            // Marks every fetched row unchanged, so GetChanges below holds only the row edited
            // next.
            ds.AcceptChanges();
            ds.Tables[0].Select("username = 'pedro'")[0]["enabled"] = false;

            DataSet changes = ds.GetChanges();
            // Creating the builder attaches generated UPDATE, INSERT and DELETE commands to the
            // adapter, which Update needs; the select includes id for that.
            var builder = new MySqlCommandBuilder(users_adp);
            // Only the disabled flag of one row is written back, after which login for that user
            // gives -1.
            users_adp.Update(changes, "LoadDataBinding");

            int id; bool admin;
            Assert.False(FindUsername("pedro", out id, out admin));
            Assert.Equal(-1, id);
        }

        [Fact]
        public void AddCaucho_RefusesDuplicateNumber()
        {
            Assert.False(FindCaucho(7));
            uint id = AddCaucho(7);
            Assert.True(FindCaucho(7));
            Assert.Contains(Table("select id,num_caucho from cauchos ;").Rows.Cast<DataRow>(), r => Convert.ToUInt32(r["id"]) == id);
            // A new caucho starts unlinked, so number 7 appears once among those with contract id
            // 0.
            Assert.Single(Table("select * from cauchos where caucho_contrato_id = 0;").Select("num_caucho = 7"));
        }

        [Fact]
        public void CreateContract_LinksCauchoAndLoadsContract()
        {
            int available = Count("SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id = '0';");
            int inUse = Count("SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id != '0';");
            uint caucho_id, num_caucho;
            uint id_contrato = CreateContract(out caucho_id, out num_caucho);

            // Ids and numbers are separate values, so confusing one for the other would fail the
            // checks that follow.
            Assert.NotEqual(caucho_id, num_caucho);
            Assert.True(CheckEmptyCaucho(num_caucho));
            uint loaded_id; string paciente;
            DataTable log = LoadContract(id_contrato, out loaded_id, out paciente);
            Assert.Equal(id_contrato, loaded_id);
            Assert.Equal("Paciente " + num_caucho, paciente);
            Assert.Equal("DEPOSITO INICIAL", Assert.Single(log.Rows.Cast<DataRow>())["comment"]);

            // The Cauchos tab: Abrir Contrato reads the contract's id at ItemArray[2].
            DataRow row = Table("SELECT * FROM cauchos ca INNER JOIN caucho_contrato cal ON cal.id =ca.caucho_contrato_id;").Select("id = " + caucho_id)[0];
            // The third column of the joined row is read the way the Cauchos tab reads it, and
            // must equal the contract's id.
            Assert.Equal(id_contrato, Convert.ToUInt16(row.ItemArray[2].ToString()));
            // Adding the caucho raised the available count by one and linking it lowered it again,
            // so it ends where it started while the in-use count grows by one.
            Assert.Equal(available, Count("SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id = '0';"));
            Assert.Equal(inUse + 1, Count("SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id != '0';"));
        }

        [Fact]
        public void AddDonation_ShowsInContract()
        {
            uint caucho_id, num_caucho;
            uint id_contrato = CreateContract(out caucho_id, out num_caucho);
            InsertDonativo(id_contrato, 15.25m, "Segundo", new DateTime(2026, 12, 5), AdminId());

            uint loaded_id; string paciente;
            DataTable log = LoadContract(id_contrato, out loaded_id, out paciente);
            // The initial 20 plus 15.25 gives 35.25.
            Assert.Equal(35.25m, log.Rows.Cast<DataRow>().Sum(r => (decimal)r["donativo"]));
        }

        [Fact]
        public void CollectCaucho_FreesIt()
        {
            uint caucho_id, num_caucho;
            uint id_contrato = CreateContract(out caucho_id, out num_caucho);
            InsertDonativo(id_contrato, 5m, "Recojido", DateTime.Now, AdminId());
            // Freeing clears the caucho's link; the contract and its donations are kept.
            Scalar("UPDATE cauchos SET caucho_contrato_id = 0 WHERE caucho_contrato_id = @id_contrato;", "@id_contrato", id_contrato);

            Assert.False(CheckEmptyCaucho(num_caucho));
            Assert.Single(Table("select * from cauchos where caucho_contrato_id = 0;").Select("id = " + caucho_id));
            // Once unlinked, the join finds no contract, so the location is empty.
            Assert.Equal("", GetCauchoLocation(caucho_id));
            uint loaded_id; string paciente;
            // Two donations remain: the initial 20 and the 5 written on collection.
            Assert.Equal(2, LoadContract(id_contrato, out loaded_id, out paciente).Rows.Count);
        }

        [Fact]
        public void CauchoLocation_IsRoomOfItsContract()
        {
            uint caucho_id, num_caucho;
            CreateContract(out caucho_id, out num_caucho, "Hab 305");
            Assert.Equal("Hab 305", GetCauchoLocation(caucho_id));
            // A fresh caucho with no contract has no room.
            Assert.Equal("", GetCauchoLocation(AddCaucho(nextCaucho++)));
        }

        [Fact]
        public void SaveComment_ShowsWithVolunteer()
        {
            Scalar("INSERT INTO user_log (id, user, comment, date) VALUES (NULL, @userid, @comentario , NOW());", "@comentario", "Turno de tarde", "@userid", AdminId());
            DataRow row = Table("select * from user_log ul inner join users us ON ul.user=us.id").Select("comment = 'Turno de tarde'")[0];
            // The join attaches the writing user's name to the comment; the script's admin is
            // named Administrador.
            Assert.Equal("Administrador", row["name"]);
        }

        [Fact]
        public void Recaudos_TotalsByMonthAndVolunteer()
        {
            // Clears every donation, including those from other tests, so only the four below are
            // summed.
            Scalar("DELETE FROM cauchos_log;");
            AddUser("Ana Ruiz", "ana");
            int ana, admin = AdminId(); bool isAdmin;
            FindUsername("ana", out ana, out isAdmin);
            // Three of the rows fall in the first year's January and February, one in a later
            // January, to show grouping by year as well as month.
            InsertDonativo(1, 10m, "", new DateTime(2001, 1, 10), admin);
            InsertDonativo(1, 5.5m, "", new DateTime(2001, 1, 20), ana);
            InsertDonativo(1, 7m, "", new DateTime(2001, 2, 1), admin);
            InsertDonativo(1, 1m, "", new DateTime(2002, 1, 5), admin);

            var monthly = Table("SELECT MONTHNAME(fecha) AS mes, SUM(donativo) AS total  FROM cauchos_log GROUP BY YEAR(fecha), MONTH(fecha)")
                .Rows.Cast<DataRow>().Select(r => r["mes"] + " " + (decimal)r["total"]).OrderBy(s => s);
            // January of the first year sums 10 + 5.5 = 15.50, February has 7 and the later
            // January has 1; the strings are sorted, so order does not depend on the server.
            Assert.Equal(new[] { "February 7.00", "January 1.00", "January 15.50" }, monthly);

            // Adding user to the grouping splits the first January into two rows, one per
            // volunteer.
            var perVolunteer = Table("SELECT MONTHNAME(fecha) AS mes, SUM(donativo) AS total,name  FROM cauchos_log  INNNER JOIN users on users.id = user GROUP BY YEAR(fecha), MONTH(fecha),user")
                .Rows.Cast<DataRow>().Select(r => r["mes"] + " " + r["name"] + " " + (decimal)r["total"]).OrderBy(s => s);
            // Four groups: the admin's 10 and Ana Ruiz's 5.50 in the first January, the admin's 7
            // in February and 1 in the later January.
            Assert.Equal(new[] { "February Administrador 7.00", "January Administrador 1.00", "January Administrador 10.00", "January Ana Ruiz 5.50" }, perVolunteer);
        }
    }
}
