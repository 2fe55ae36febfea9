/*
 * Runs a volunteer desk: a user logs in by username only, which unlocks tabs for lending
 * "cauchos", opening contracts that tie a caucho to a patient and room, logging donations against
 * a contract, viewing monthly totals and saving user comments. Two connection styles coexist: the
 * shared `conn` field is opened on demand and closed by the Refresh methods, while most lookups
 * and inserts open their own short-lived connection from `cs`. `FindUsername` sets `IsAdmin` and
 * `UserFullname`, and the login click sets `user_id`; `LogIN`, the inserts and the contract form
 * then read these. A contract flows through `newSaveContract_Click` or `btnAbrirContrato_Click`
 * into `tabNuevoCauchoLoad`, which sets `id_contrato`; donations and caucho pickup act on that id
 * until `ClearContrato` resets it to 0.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Data;
using System.Timers;
using System.Globalization;
using System.ServiceProcess;
using System.Configuration;
using NBug;

namespace CuerpoVoluntarios
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string WindowTitle = "Cuerpo de Voluntarios Ejemplo";
 		/// <summary>
 		/// Number parsing rules for donation amounts, set in the constructor and used with
 		/// `culture` by `newSaveContract_Click` and `ValidateDonativo`.
 		/// </summary>
 		private NumberStyles style;
        /// <summary>
        /// Fixed to en-US so '.' is always the decimal point and ',' the thousands separator,
        /// whatever the machine's regional settings.
        /// </summary>
        private CultureInfo culture;
        /// <summary>
        /// Set once per login and shown as the start of the session in `TimeLabel`.
        /// </summary>
        private DateTime loginDate;
        /// <summary>
        /// Updated to the current time on every timer tick and again at logout, so the label shows
        /// the session so far.
        /// </summary>
        private DateTime logoutDate;
        /// <summary>
        /// Filled by `FindUsername` from the `name` column whenever it finds an enabled matching
        /// user.
        /// </summary>
        private string UserFullname;
        /// <summary>
        /// Row id of the logged-in user, written into every donation and comment insert; `LogOut`
        /// resets it to 0.
        /// </summary>
        private int user_id;
        /// <summary>
        /// Created anew at each login and stopped at logout; its Elapsed event fires every 60
        /// seconds on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Set by `FindUsername` from the `admin` column; `LogIN` uses it to decide whether the
        /// admin tab is enabled.
        /// </summary>
        private bool IsAdmin = false;
        /// <summary>
        /// Shared connection built from the "ConnectionString" entry of the application config when
        /// the window is constructed. The Refresh methods and `tabNuevoCauchoLoad` open it if
        /// needed and close it in `finally`; `InsertDonativo` and `CommentSaveButton_Click` open it
        /// and leave it open.
        /// </summary>
        MySqlConnection conn = new MySqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
        /// <summary>
        /// Connection string for the methods that create their own connection inside a `using`
        /// block, such as `FindUsername`, `CheckEmptyCaucho` and `RefreshCauchos`.
        /// </summary>
        private string cs = @"server=localhost;userid=root;password=;database=cuerpovoluntarios";
        private MySqlDataAdapter users_adp; // The Data Adapter used to fill the dataset and save modifications
        private MySqlDataAdapter monthly_totals_adp; // The Data Adapter used to fill the dataset and save modifications
        private MySqlDataAdapter monthly_user_totals_adp; // The Data Adapter used to fill the dataset and save modifications
        /// <summary>
        /// Adapter that `tabNuevoCauchoLoad` fills with the donation rows of the open contract.
        /// </summary>
        private MySqlDataAdapter caucho_log_adp;
        /// <summary>
        /// Contract currently shown in the contract form. It is set from the stored procedure's
        /// output parameter, from the contract row read in `tabNuevoCauchoLoad`, and to 0 by
        /// `ClearContrato`. Donations and pickups go to this id, and `ValidateDonativo` refuses
        /// while it is 0.
        /// </summary>
        private UInt32 id_contrato;
        /// <summary>
        /// Last tab seen by `tabControl1_SelectionChanged`; the handler uses it to refresh the
        /// Admin and Cauchos tabs only when the selection moves onto them from elsewhere.
        /// </summary>
        private TabItem changed_tab;
        /// <summary>
        /// Contract id passed to `tabNuevoCauchoLoad` when the contract view is reloaded after a
        /// save or a donation.
        /// </summary>
        private UInt32 id_contrato_abierto;
        /// <summary>
        /// Adapter that `RefreshComments` fills from `user_log` joined to `users`.
        /// </summary>
        private MySqlDataAdapter comments_log_adp;
        /// <summary>
        /// Dataset holding the open contract's donation log, bound to both the log grid and the
        /// contract tab; `ClearContrato` empties it in place.
        /// </summary>
        private DataSet contrato_donativos_ds;

        /// <summary>
        /// Sets up the number-parsing rules, tries to get the MySQL service running and then builds
        /// the UI. The window is created whether or not the service start succeeds.
        /// </summary>
        public MainWindow()
        {
            // With these flags and en-US, input like " $1,250.50 " parses to 1250.50, and "-5" or
            // "5-" parse to -5.
            style =
                      NumberStyles.AllowLeadingWhite |
                      NumberStyles.AllowTrailingWhite |
                      NumberStyles.AllowLeadingSign |
                      NumberStyles.AllowTrailingSign |
                      NumberStyles.AllowDecimalPoint |
                      NumberStyles.AllowThousands |
                      NumberStyles.AllowCurrencySymbol;
                      // Specify the culture as en-US.
            culture = CultureInfo.CreateSpecificCulture("en-US");

            checkIsRunningMySQL();

            InitializeComponent();
        }

        
        /// <summary>
        /// Looks up the Windows service named "mysql" and returns true at once if it is already
        /// running. Otherwise it starts the service and waits up to five seconds for it to report
        /// Running. Any exception from the start or the wait, including the wait timing out, makes
        /// it return false.
        /// </summary>
        private bool checkIsRunningMySQL()
        {
            ServiceController sc = new ServiceController("mysql");
            if (sc.Status == ServiceControllerStatus.Running) return true;
            try
            {
                sc.Start();
                TimeSpan timeout = TimeSpan.FromSeconds(5);
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Puts the cursor in the username box as soon as the window appears, so the user can type
        /// the login right away.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loginUsername.Focus();
        }

        /// <summary>
        /// Logs in with the username alone. Empty input turns the box red and stops. Otherwise
        /// `FindUsername` decides the outcome through its out id: a found enabled user stores the
        /// id and calls `LogIN`, -1 means the account exists but is disabled, and 0 means no such
        /// user.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            
            string username = loginUsername.Text;
            if (username.Length <= 0)
            {
                MessageBox.Show("Contraseña vacia");
                loginUsername.Focus();
                loginUsername.Background = Brushes.Red;
                return;
            }

            int id;
            if (FindUsername(username, out id))
            {
                // Only this handler copies the id into `user_id`; `FindUsername` has already set
                // `IsAdmin` and `UserFullname` by this point.
                this.user_id = id;
                LogIN();
            }
            else
            {
                if (id == -1)
                {
                    MessageBox.Show("Su cuenta no esta activa favor de hablar con un administrador para que la active");
                } else{
                    MessageBox.Show("No se Encuentra su Contraseña");
                }
                
            }
        }

        /// <summary>
        /// Switches the UI to the logged-in state using the name and admin flag that `FindUsername`
        /// just stored. It enables the work tabs, and the admin tab only when `IsAdmin` is true. It
        /// then records the login time, starts the session clock and loads the comment grid.
        /// </summary>
        private void LogIN()
        {
            LoggedIn.Content = "Voluntario: " + UserFullname;
            tabNewVoluntario.Content = UserFullname;
            tabDonativoVoluntario.Content = UserFullname;
            loginControls.Visibility = System.Windows.Visibility.Hidden;
            nuevoCaucho.IsEnabled = true;
            tabAdmin.IsEnabled = IsAdmin;
            tabAsistencia.IsEnabled = true;
            tabRecaudos.IsEnabled = true;
            tabCauchos.IsEnabled = true;

            loginDate = System.DateTime.Now;
            LogOutInfoGroup.Visibility = System.Windows.Visibility.Visible;

            // Update the timer
            timer = new System.Timers.Timer();
            // Called once directly from the UI thread so the label shows the times right away,
            // instead of staying blank until the first 60-second interval has passed.
            timer_Tick(null,null);
            // Elapsed is raised on a pool thread, which is why `timer_Tick` hands itself back to
            // the dispatcher before it touches any controls.
            timer.Elapsed += timer_Tick;
            timer.Interval = 60000;
            timer.Start();

            this.Title = WindowTitle + " - " + this.UserFullname;

            RefreshComments();
        }


        /// <summary>
        /// Returns the window to the logged-out state: it clears the user id and admin flag,
        /// disables the tabs, hides the session box and stops the clock. The stopped timer is
        /// replaced by a new one at the next login.
        /// </summary>
        private void LogOut()
        {
            user_id = 0;
            IsAdmin = false;
            LoggedIn.Content = "Favor de Ingresar su Contraseña para anadir data.";
            loginControls.Visibility = System.Windows.Visibility.Visible;
            nuevoCaucho.IsEnabled = false;
            tabAdmin.IsEnabled = IsAdmin;
            tabAsistencia.IsEnabled = false;
            tabRecaudos.IsEnabled = false;
            tabCauchos.IsEnabled = false;

            logoutDate = System.DateTime.Now;
            LogOutInfoGroup.Visibility = System.Windows.Visibility.Hidden;
            // `timer` only exists after `LogIN` has run, so this relies on logout happening after
            // a login.
            timer.Stop();
            this.Title = WindowTitle;

            loginUsername.Text = "";
        }

        /// <summary>
        /// Refreshes the session label. When it is called from the timer thread, `CheckAccess` is
        /// false, so the method re-invokes itself synchronously on the UI thread and returns; the
        /// second pass then does the work. Each pass moves `logoutDate` to now, so the label reads
        /// as the login time through the current time.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => timer_Tick(sender, e)));
                return;
            }
            logoutDate = System.DateTime.Now;
            TimeLabel.Content = "Comienza: " + loginDate.ToShortDateString() + " " + loginDate.ToShortTimeString() + " Finaliza: " + logoutDate.ToShortDateString() + " " + logoutDate.ToShortTimeString();

        }

        /// <summary>
        /// Ends the session through `LogOut`; no database write happens here.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogOut();
        }


        /// <summary>
        /// Looks up a username with a parameterized query and reads only the first row. A disabled
        /// row gives id -1 and false. An enabled row sets `IsAdmin` and `UserFullname` on the
        /// window, gives its id and returns true. No row gives id 0 and false. Database errors are
        /// written to the console and rethrown to the caller.
        /// </summary>
        private bool FindUsername(string Username, out int id)
        {          
            string sql = "select * from users where username = @username ;";

            try
            {
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(sql, conn);
                    command.Parameters.AddWithValue("@username", Username);
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            bool enabled = reader.GetBoolean(reader.GetOrdinal("enabled"));

                            if(!enabled){
                                id = -1;
                                return false;
                            }
                            this.IsAdmin = reader.GetBoolean(reader.GetOrdinal("admin"));
                            id = reader.GetInt16(reader.GetOrdinal("id"));
                            this.UserFullname = reader.GetString(reader.GetOrdinal("name"));
                            return true;  // If there are ANY results, then the user name exists
                        }
                    }
                    id = 0;
                    return false;
                }
            }
            catch (MySqlException ex)
            {
                System.Console.WriteLine("Error: {0}", ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Builds a "year-month-day hour:minute:second.millis" string from integer parts, so the
        /// result does not depend on the culture's date patterns. The parts are not zero-padded:
        /// month 3 and minute 5 come out as "3" and "5".
        /// </summary>
        private string DateTimeSQL(DateTime datetime)
        {
            string dateTimeFormat = @"{0}-{1}-{2} {3}:{4}:{5}.{6}";
            return String.Format(dateTimeFormat,
                datetime.Year,
                datetime.Month,
                datetime.Day,
                datetime.Hour,
                datetime.Minute,
                datetime.Second,
                datetime.Millisecond);
        } 


        /// <summary>
        /// Admin handler that adds a user. It requires a full name and a username, rejects any
        /// username already present whether enabled or disabled, and inserts the row as enabled. It
        /// then clears both inputs and reloads the user grid.
        /// </summary>
        private void button5_Click(object sender, RoutedEventArgs e)
        {
            if (this.tabAdminUsersFullName.Text.Length <= 0)
            {
                ShowError( this.tabAdminUsersFullName, "Nombre Completo vacio");
                return;
            }
            if (this.tabAdminUsersUsername.Text.Length <= 0)
            {
                ShowError(tabAdminUsersUsername, "Nombre Usuario vacio");
                return;
            }

            int user_id;
            // `FindUsername` returns false for a disabled account but sets the id to -1, so the
            // second test catches names taken by disabled users as well.
            if (FindUsername(tabAdminUsersUsername.Text, out user_id) || user_id == -1)
            {
                ShowError(tabAdminUsersUsername, "Nombre Usuario Ya existe use otro nombre de usuario");
                return;
            } 

            string sql = "INSERT INTO users (id,name,username, created_date,enabled)  VALUES (0,@name,@username,@created_date,1);";


            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                MySqlCommand command = new MySqlCommand(sql, conn);
                command.Parameters.AddWithValue("@name", tabAdminUsersFullName.Text);
                command.Parameters.AddWithValue("@username", tabAdminUsersUsername.Text);
                command.Parameters.AddWithValue("@created_date", DateTimeSQL(System.DateTime.Now));
                command.ExecuteNonQuery();
            }

            this.tabAdminUsersUsername.Text = "";
            this.tabAdminUsersFullName.Text = "";
            RefreshUsers();
        }

        /// <summary>
        /// Restores the white background once the full-name box has text again.
        /// </summary>
        private void tabAdminUsersFullName_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (tabAdminUsersFullName.Text.Length > 0)
            {
                tabAdminUsersFullName.Background = Brushes.White;
            }
        }

        /// <summary>
        /// Reloads the admin user grid through the shared connection. The new adapter is kept in
        /// `users_adp` because the save handler builds its UPDATE commands from it. Rows are
        /// accepted so that `GetChanges` later returns only the edits made in the grid. The
        /// connection is closed in `finally` whether or not the fill worked.
        /// </summary>
        private void RefreshUsers()
        {
            try
            {

                MySqlCommand command = new MySqlCommand("select id,name,admin,enabled,username from users;", conn);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                users_adp = new MySqlDataAdapter(command);
                DataSet ds = new DataSet();
                users_adp.Fill(ds, "LoadDataBinding");
                ds.AcceptChanges();
                tabAdminUsersUserList.DataContext = ds;

            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Fills the monthly donation grid with the sum of `donativo` per year and month, labelled
        /// by month name only. The same month in two different years therefore shows up as two rows
        /// with the same name, for example two "March" rows.
        /// </summary>
        private void RefreshMonthlyTotal()
        {
            try
            {

                MySqlCommand command = new MySqlCommand("SELECT MONTHNAME(fecha) AS mes, SUM(donativo) AS total  FROM cauchos_log GROUP BY YEAR(fecha), MONTH(fecha)", conn);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                monthly_totals_adp = new MySqlDataAdapter(command);
                DataSet ds = new DataSet();
                monthly_totals_adp.Fill(ds, "MonthlyTotalBinding");
                ds.AcceptChanges();
                tabRecaudosMonthlyDataGrid.DataContext = ds;

            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Same as `RefreshMonthlyTotal`, but joined to `users` and grouped by user as well, so
        /// there is one row per volunteer per month with that volunteer's name.
        /// </summary>
        private void RefreshMonthlyUserTotal()
        {
            try
            {

                MySqlCommand command = new MySqlCommand("SELECT MONTHNAME(fecha) AS mes, SUM(donativo) AS total,name  FROM cauchos_log  INNNER JOIN users on users.id = user GROUP BY YEAR(fecha), MONTH(fecha),user", conn);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                monthly_user_totals_adp = new MySqlDataAdapter(command);
                DataSet ds = new DataSet();
                monthly_user_totals_adp.Fill(ds, "MonthlyTotalVoluntarioBinding");
                ds.AcceptChanges();
                tabRecaudosMonthlyVoluntarioDataGrid.DataContext = ds;

            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Saves edits made in the user grid, such as toggling `enabled` or `admin`. `GetChanges`
        /// returns null when nothing was edited, and the handler returns early. Failed updates show
        /// a message and roll back the change copy. In every other case the grid is reloaded from
        /// the database, so edits that were not saved disappear.
        /// </summary>
        private void tabAdminUsersUsernamesDeactivate_Click(object sender, RoutedEventArgs e)
        {

            // Retrieve the DataSet being used for binding to the DataGrid.
            DataSet ds = (DataSet)tabAdminUsersUserList.DataContext;

            // Get the changed rows.
            DataSet changes = ds.GetChanges();

            // Check if there are any changes.  If not, exit function
            if (changes == null)
            {
                
                return;
            }

            try
            {
                // Creating the builder attaches it to `users_adp`, which gives the adapter its
                // generated UPDATE command. Without this line, `Update` would have no command to
                // run for modified rows.
                var builder = new MySqlCommandBuilder(users_adp);
                users_adp.Update(changes, "LoadDataBinding");
                changes.AcceptChanges();

            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred updating the database: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                changes.RejectChanges();
                
            }
            RefreshUsers();
        }

        /// <summary>
        /// Loads the user list whenever the admin tab's Loaded event fires.
        /// </summary>
        private void tabAdmin_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshUsers();
        }

        /// <summary>
        /// Creates a contract. It checks each field in order and stops at the first failure, which
        /// it reports and focuses. The contract is inserted through the `InsertContratoNuevo`
        /// procedure, the chosen caucho is linked to the new id, and the amount is recorded as the
        /// initial deposit. Finally it reopens the form on the new contract with the pickup buttons
        /// enabled.
        /// </summary>
        private void newSaveContract_Click(object sender, RoutedEventArgs e)
        {
            // Revisar datos del contrato
            if (tabNewNombrePaciente.Text.Length <= 0)
            {
                ShowError(tabNewNombrePaciente, "Nombre Paciente vacio");
                return;
            }
            if (tabNewNombreHabitacion.Text.Length <= 0)
            {
                ShowError(tabNewNombreHabitacion, "Habitacion Paciente vacio");
                return;
            }
            if (tabNewFechaEntrega.Text.Length <= 0)
            {
                ShowError(tabNewFechaEntrega, "Fecha Entrega vacia");
                return;
            }
            if (donativoComboBox.Text.Length <= 0)
            {
                ShowError(donativoComboBox, "Donativo vacio");
                return;
            }
            
            decimal donativo = 0;
            if (!decimal.TryParse(donativoComboBox.Text.Trim(), style, culture, out donativo))
            {
                ShowError(donativoComboBox, "Donativo tiene que ser numeros solamente");
                return;
            }
            // With nothing selected, `SelectedValue` is null and `Convert.ToUInt32(null)` yields
            // 0, which the next check reports as "select a caucho".
            UInt32 caucho_id = Convert.ToUInt32(tabNewCauchosList.SelectedValue);
            if (caucho_id == 0)
            {
               ShowError(tabNewCauchosList, "Selecione un Caucho");
               return;  
            }
            // The selected item is a `DataRowView` from the list `nuevoCaucho_Loaded` fills. The
            // check uses its `num_caucho`, not its id, and refuses a caucho that is already linked
            // to a contract.
            if (CheckEmptyCaucho(Convert.ToUInt32(((DataRowView)tabNewCauchosList.SelectedItem)["num_caucho"])))
            {
                ShowError(tabNewCauchosList, "Este Caucho ya esta en uso no puede crear un contrato nuevo.");
                return;
            }


            using (MySqlConnection conn = new MySqlConnection(cs))
            {

                conn.Open();

                MySqlCommand st = new MySqlCommand("InsertContratoNuevo", conn);
                st.CommandType = CommandType.StoredProcedure;

                //define parameters
                st.Parameters.Add(new MySqlParameter("?cauchoID", caucho_id));
                st.Parameters.Add(new MySqlParameter("?userID", this.user_id));
                st.Parameters.Add(new MySqlParameter("?paciente", tabNewNombrePaciente.Text));
                st.Parameters.Add(new MySqlParameter("?telefono", tabNewTelPaciente.Text));
                st.Parameters.Add(new MySqlParameter("?habitacion", tabNewNombreHabitacion.Text));
                st.Parameters.Add(new MySqlParameter("?comment",tabNewComentario.Text));
                st.Parameters.Add(new MySqlParameter("?fecha_entrega", tabNewFechaEntrega.Value));
                // The parameter is marked Output, so the value passed in is replaced; after
                // execution the procedure's new contract id is read back into `id_contrato`.
                st.Parameters.Add(new MySqlParameter("?ContractID", id_contrato));
                st.Parameters["?ContractID"].Direction = ParameterDirection.Output;
                st.ExecuteNonQuery();
                id_contrato = Convert.ToUInt32(st.Parameters["?ContractID"].Value);

                // Link the caucho to the new contract.

                string link_caucho = "UPDATE `cuerpovoluntarios`.`cauchos` SET `caucho_contrato_id` = @caucho_contract_id WHERE `cauchos`.`id` = @caucho_id;";
                // Links the caucho row to the new contract. A nonzero `caucho_contrato_id` is what
                // the other queries treat as "in use".
                st = new MySqlCommand(link_caucho, conn);
                st.Parameters.AddWithValue("@caucho_contract_id",id_contrato);
                st.Parameters.AddWithValue("@caucho_id", caucho_id);
                st.ExecuteNonQuery();

                // Adding first donation
                InsertDonativo(id_contrato, donativo, "DEPOSITO INICIAL", DateTime.Now);

            }

            this.id_contrato_abierto = id_contrato;
            
            btnRecojerCaucho.IsEnabled = true;
            btnRecojerCauchoReal.IsEnabled = true;
            tabNuevoCauchoLoad(this.id_contrato_abierto);
            MessageBox.Show("Contrato Creado");
        }

        /// <summary>
        /// Appends one row to `cauchos_log` for the given contract, stamped with the logged-in
        /// `user_id` and the given date. It opens the shared connection if needed and leaves it
        /// open. It returns true once the insert runs; database errors propagate to the caller as
        /// exceptions.
        /// </summary>
        private bool InsertDonativo(UInt32 contrato_caucho_id, decimal donativo, string comentario, DateTime? date)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            string sql = "INSERT INTO cauchos_log (id, id_contrato, user,donativo,comment,fecha) VALUES (NULL, @contrato_caucho_id, @usuario ,@donativo,@comentario, @fecha);";
            MySqlCommand command = new MySqlCommand(sql, conn);
            command.Parameters.AddWithValue("@usuario", this.user_id);
            command.Parameters.AddWithValue("@donativo", donativo);
            command.Parameters.AddWithValue("@comentario", comentario);
            command.Parameters.AddWithValue("@contrato_caucho_id", contrato_caucho_id);
            command.Parameters.AddWithValue("@fecha", date);
             
            command.ExecuteNonQuery();
            return true;
        }
        /// <summary>
        /// Counts caucho rows with this number whose `caucho_contrato_id` is nonzero. It returns
        /// true when at least one exists, meaning the caucho is in use: a count of 0 gives false
        /// and 1 gives true. Database errors are written to the console and rethrown.
        /// </summary>
        private bool CheckEmptyCaucho(UInt32 caucho)
        {

            string sql = "select COUNT(*) from cauchos where num_caucho = @num_caucho and caucho_contrato_id != 0;";
            try
            {
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(sql, conn);
                    command.Parameters.AddWithValue("@num_caucho", caucho);
                    Int16 count = Convert.ToInt16(command.ExecuteScalar());
                    return Convert.ToBoolean(count);
                }
            }

            catch (MySqlException e)
            {
                System.Console.WriteLine("Mysql FAILED:" + e.Message);
                throw e;
            }
        }

        private bool FindContract(int caucho, int voluntario, string paciente)
        {
            string sql = "select * from cauchos_log where num_caucho = @num_caucho and fecha_entrega = @fecha_entrega and paciente = @paciente;";
            
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(sql, conn);
                    command.Parameters.AddWithValue("@caucho_id", caucho);
                    command.Parameters.AddWithValue("@user", voluntario);
                    command.Parameters.AddWithValue("@paciente", paciente);

                    return Convert.ToBoolean(command.ExecuteScalar());
                }  
        }


        /// <summary>
        /// Loads every caucho into the given list. The item value is the row id and the displayed
        /// text is `num_caucho`; `DataColumn.ToString()` returns the column name, which is the
        /// string the path properties need.
        /// </summary>
        private void RefreshCauchos( ListBox cauchoList)
        {
            string sql = "select id,num_caucho from cauchos ;";
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                DataSet ds = new DataSet();
                MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conn);
                adapter.Fill(ds, "cauchos");

                cauchoList.ItemsSource = ds.Tables[0].DefaultView;
                cauchoList.SelectedValuePath = ds.Tables[0].Columns["id"].ToString();
                cauchoList.DisplayMemberPath = ds.Tables[0].Columns["num_caucho"].ToString();

            }
        }

        /// <summary>
        /// `ExecuteScalar` returns the first matching id, or null when no row matches, and
        /// `Convert.ToBoolean(null)` is false. A matching row whose id is 0 would also read as
        /// false. The integer is written straight into the SQL text.
        /// </summary>
        private bool FindCaucho(int numero_caucho)
        {
            string sql = "select id from cauchos where num_caucho = " + numero_caucho + " ;";

            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                MySqlCommand command = new MySqlCommand(sql, conn);
                return Convert.ToBoolean(command.ExecuteScalar()); // Only has a result if the caucho number exists
            }
        }




        /// <summary>
        /// Admin handler that adds a caucho number. The input must be non-empty, must parse as an
        /// int (so " 12 " and "+7" are accepted) and must not already exist. After the insert it
        /// clears the box and reloads the admin list.
        /// </summary>
        private void adminCauchoAdd_Click(object sender, RoutedEventArgs e)
        {
            if (tabAdminCauchoNumero.Text.Length <= 0)
            {
                ShowError(tabAdminCauchoNumero, "Numero Caucho vacio");
                return;
            }
            int numero_caucho;
            if (!int.TryParse(tabAdminCauchoNumero.Text, out numero_caucho))
            {
                ShowError(tabAdminCauchoNumero, "Solamente se permiten numeros en el numero de caucho");
                return;
            }
            if (FindCaucho(numero_caucho))
            {
                ShowError(tabAdminCauchoNumero, "Ya existe un caucho con ese numero");
                return;
            }
            string sql = @"INSERT INTO cauchos (id,num_caucho)  VALUES (0," + numero_caucho + ");";


            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                MySqlCommand command = new MySqlCommand(sql, conn);
                command.ExecuteNonQuery();
            }

            this.tabAdminCauchoNumero.Text = "";
            RefreshCauchos(tabAdminCauchosList);
        }

        /// <summary>
        /// The label is cleared first so a stale room never remains. `SelectedValue` is null while
        /// the list is reloading or has no selection.
        /// </summary>
        private void tabAdminCauchosList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tabAdminCauchoLocalizacion.Content = "";
            if (tabAdminCauchosList.SelectedValue == null)
            {
                return;
            }
            tabAdminCauchoLocalizacion.Content = GetCauchoLocation(tabAdminCauchosList.SelectedValue.ToString());
            
        }

        /// <summary>
        /// Returns the `habitacion` of the contract the selected caucho is linked to, taken from
        /// the first joined row, or "" when the join finds no row. The query binds the list's
        /// current `SelectedValue`, not the `id` argument.
        /// </summary>
        private string GetCauchoLocation(string id)
        {
            string sql = @"SELECT * FROM cauchos ca INNER JOIN caucho_contrato cal ON cal.id =ca.caucho_contrato_id WHERE ca.id=@id ;";
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                MySqlCommand command = new MySqlCommand(sql, conn);
                command.Parameters.AddWithValue("@id", tabAdminCauchosList.SelectedValue);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetString(reader.GetOrdinal("habitacion"));
                    }

                }
                return "";
            }
        }

        /// <summary>
        /// Loads the admin caucho list whenever that tab's Loaded event fires.
        /// </summary>
        private void tabAdminCauchos_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshCauchos(tabAdminCauchosList);
        }

        /// <summary>
        /// Fills the new-contract list with only the free cauchos, those whose `caucho_contrato_id`
        /// is 0, so a contract can only be opened on an unused one. Value and display paths match
        /// those set by `RefreshCauchos`.
        /// </summary>
        private void nuevoCaucho_Loaded(object sender, RoutedEventArgs e)
        {

            string sql = "select * from cauchos where caucho_contrato_id = 0;";
            using (MySqlConnection conn = new MySqlConnection(cs))
            {
                conn.Open();
                DataSet ds = new DataSet();
                MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conn);
                adapter.Fill(ds, "cauchos");

                tabNewCauchosList.ItemsSource = ds.Tables[0].DefaultView;
                tabNewCauchosList.SelectedValuePath = ds.Tables[0].Columns["id"].ToString();
                tabNewCauchosList.DisplayMemberPath = ds.Tables[0].Columns["num_caucho"].ToString();

            }
            

        }

        /// <summary>
        /// Refreshes the Cauchos tab. The grid shows only cauchos joined to a contract, which means
        /// those in use. Two fresh connections then count the free and the in-use cauchos for the
        /// labels. An error in the grid fill does not stop the counts, because each part has its
        /// own try block.
        /// </summary>
        private void RefreshCauchosList()
        {

            try
            {

                MySqlCommand command = new MySqlCommand("SELECT * FROM cauchos ca INNER JOIN caucho_contrato cal ON cal.id =ca.caucho_contrato_id;", conn);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                MySqlDataAdapter adapter = new MySqlDataAdapter(command);
                DataSet ds = new DataSet();
                adapter.Fill(ds, "LoadCauchosBinding");
                ds.AcceptChanges();
                // `btnAbrirContrato_Click` reads the contract id from column position 2 of the
                // selected row, so the column order of this `SELECT *` matters.
                tabCauchosGrid.DataContext = ds;

            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }

            // Total cauchos disponibles y en uso
            try
            {
                string sql = "SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id = '0';";
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(sql, conn);
                    tabCauchosAvailableLabel.Content = Convert.ToInt32(command.ExecuteScalar()).ToString();
                }

                sql = "SELECT COUNT(*) FROM cauchos ca WHERE ca.caucho_contrato_id != '0';";
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand command = new MySqlCommand(sql, conn);

                    tabCauchosInUseLabel.Content = Convert.ToInt32(command.ExecuteScalar()).ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MySQL Error?");
            }

        }

        /// <summary>
        /// Refreshes the in-use grid and the counts whenever the Cauchos tab's Loaded event fires.
        /// </summary>
        private void tabCauchos_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshCauchosList();
        }

        /// <summary>
        /// Loads one contract into the form through the shared connection. First it fills
        /// `contrato_donativos_ds` with the contract's donations joined to their users. It then
        /// reads the contract row, joined to the user who created it, into the text fields and sets
        /// `id_contrato` from that row. If no contract row matches, the fields keep their previous
        /// values. The save button is disabled so an opened contract cannot be saved again as a new
        /// one.
        /// </summary>
        private void tabNuevoCauchoLoad(UInt32 contrato_id)
        {
            
            try
            {
                MySqlCommand command = new MySqlCommand("SELECT * FROM cauchos_log cl INNER JOIN users us ON cl.user=us.id WHERE cl.id_contrato = @id_contrato", conn);
                command.Parameters.AddWithValue("@id_contrato", contrato_id);

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                caucho_log_adp = new MySqlDataAdapter(command);
                contrato_donativos_ds = new DataSet();
                caucho_log_adp.Fill(contrato_donativos_ds, "LoadContratosLog");
                contrato_donativos_ds.AcceptChanges();

                command = new MySqlCommand("SELECT * FROM caucho_contrato cc INNER JOIN users us ON cc.user=us.id WHERE cc.id = @id_contrato", conn);
                command.Parameters.AddWithValue("@id_contrato", contrato_id);

                // Visible values get filled in here.
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // This is the id that later donations and the pickup use, so the contract
                        // row read here decides where they are written.
                        id_contrato = reader.GetUInt16(reader.GetOrdinal("id"));
                        tabNewNombrePaciente.Text = reader.GetString(reader.GetOrdinal("paciente"));
                        tabNewTelPaciente.Text = reader.GetString(reader.GetOrdinal("telefono"));
                        tabNewComentario.Text = reader.GetString(reader.GetOrdinal("comment"));
                        tabNewNombreHabitacion.Text = reader.GetString(reader.GetOrdinal("habitacion"));
                        tabNewVoluntario.Content = reader.GetString(reader.GetOrdinal("name"));
                        tabDonativoVoluntario.Content = reader.GetString(reader.GetOrdinal("name"));

                    }
                    
                }

                this.newSaveContract.IsEnabled = false;
                this.tabNewContratoLogGrid.DataContext = contrato_donativos_ds;
                this.tabItemContrato.DataContext = contrato_donativos_ds;
  
            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }

        }
        
        /// <summary>
        /// Adds a donation to the open contract with the typed comment and chosen date. It then
        /// reloads the contract from `id_contrato_abierto` so the log grid shows the new row.
        /// </summary>
        private void contratoCreateSaveBTN_Click(object sender, RoutedEventArgs e)
        {
            decimal donativo;
            if (ValidateDonativo(out donativo))
            {
                InsertDonativo(id_contrato, donativo, tabDonativoComentario.Text,this.tabDonativoFecha.Value);
                tabNuevoCauchoLoad(this.id_contrato_abierto);
                btnRecojerCaucho.IsEnabled = true;
                btnRecojerCauchoReal.IsEnabled = true;
                MessageBox.Show("Donativo Andido");
            }

        }

        /// <summary>
        /// `SelectionChanged` is a bubbling routed event, so selecting a row in a list or grid
        /// inside a tab also reaches this handler. Comparing against `changed_tab` means the Admin
        /// and Cauchos tabs reload only when they are newly entered, not on every inner selection.
        /// For any other tab, the current tab is simply recorded.
        /// </summary>
        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This happens if I'm clicking on the same tab
            if (tabAdmin.IsSelected && changed_tab != tabAdmin)
            {
                changed_tab = tabAdmin;
                RefreshUsers();
                return;
            }
            if (tabCauchos.IsSelected && changed_tab != tabCauchos)
            {
                changed_tab = tabCauchos;
                RefreshCauchosList();
                return;
            }


            var tabControl = sender as TabControl;
            changed_tab = tabControl.SelectedItem as TabItem;
            

        }

        /// <summary>
        /// Opens the first selected in-use caucho's contract. The value at column 2 of the row is
        /// converted through its string form to a 16-bit number, so it must lie in the range
        /// 0–65535. The handler enables the pickup buttons, loads the contract and moves focus to
        /// the contract tab.
        /// </summary>
        private void btnAbrirContrato_Click(object sender, RoutedEventArgs e)
        {
            if (tabCauchosGrid.SelectedItems.Count <= 0)
            {
                MessageBox.Show("Favor selecionar un caucho para ver el contrato.");
                return;
            }
            DataRowView row = (DataRowView)this.tabCauchosGrid.SelectedItems[0];
            id_contrato_abierto = Convert.ToUInt16(row.Row.ItemArray[2].ToString());
            btnRecojerCaucho.IsEnabled = true;
            btnRecojerCauchoReal.IsEnabled = true;
            tabNuevoCauchoLoad(this.id_contrato_abierto);
            this.nuevoCaucho.Focus();

        }


 
        /// <summary>
        /// Recomputes both monthly grids each time the tab's Loaded event fires.
        /// </summary>
        private void tabRecaudos_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshMonthlyTotal();
            RefreshMonthlyUserTotal();
        }


        /// <summary>
        /// Loads every saved comment joined to its author into the comment grid through the shared
        /// connection, and closes the connection in `finally`. It runs at login and when the
        /// attendance tab loads; a comment just saved appears at the next of these.
        /// </summary>
        private void RefreshComments()
        {

            try
            {

                MySqlCommand command = new MySqlCommand("select * from user_log ul inner join users us ON ul.user=us.id", conn);
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                comments_log_adp = new MySqlDataAdapter(command);
                DataSet ds = new DataSet();
                comments_log_adp.Fill(ds, "UserCommentsBinding");
                ds.AcceptChanges();
                userCommentsDataGrid.DataContext = ds;

            }
            catch (MySqlException e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                conn.Close();
            }
        }

        private void tabAsistencia_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshComments();
        }

        /// <summary>
        /// Shows the message and moves focus to the offending control; it does not change the
        /// control's colour.
        /// </summary>
        private void ShowError(Control control, string errormessage)
        {
            MessageBox.Show(errormessage);
            control.Focus();
        }
        
        /// <summary>
        /// Saves a non-empty comment for the logged-in user. The timestamp comes from the database
        /// server's `NOW()`, not the client clock. The shared connection is left open and the text
        /// box is not cleared.
        /// </summary>
        private void CommentSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (UsercommentTextbox.Text.Length <= 0)
            {
                ShowError(UsercommentTextbox, "Insertar un comentario para grabarlo.");
                return;
            }
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            string sql = "INSERT INTO user_log (id, user, comment, date) VALUES (NULL, @userid, @comentario , NOW());";
            MySqlCommand command = new MySqlCommand(sql, conn);
            command.Parameters.AddWithValue("@comentario", UsercommentTextbox.Text);
            command.Parameters.AddWithValue("@userid", this.user_id);
            command.ExecuteNonQuery();
        }


        /// <summary>
        /// Returns the contract form to "new contract" mode. Setting `id_contrato` to 0 makes
        /// `ValidateDonativo` refuse donations until a contract is loaded. The bound dataset is
        /// cleared in place, so both grids bound to it empty without rebinding.
        /// `id_contrato_abierto` is left unchanged.
        /// </summary>
        private void ClearContrato()
        {
            id_contrato = 0;
            tabNewNombrePaciente.Text = "";
            tabNewTelPaciente.Text = "";
            tabNewComentario.Text = "";
            newSaveContract.IsEnabled = true;
            tabNewNombreHabitacion.Text = "";
            tabNewVoluntario.Content = UserFullname;
            tabDonativoVoluntario.Content = UserFullname;
            btnRecojerCauchoReal.IsEnabled = false;
            btnRecojerCaucho.IsEnabled = false;
            if (contrato_donativos_ds != null)
            {
                contrato_donativos_ds.Clear();
                contrato_donativos_ds.AcceptChanges();
            }
        }

        /// <summary>
        /// Starts a blank contract through `ClearContrato`; nothing is written to the database.
        /// </summary>
        private void NuevoContrato_Click(object sender, RoutedEventArgs e)
        {
            ClearContrato();
        }

        /// <summary>
        /// Only moves focus to the donation tab, where the actual pickup is recorded with
        /// `btnRecojerCauchoReal`.
        /// </summary>
        private void btnRecojerCaucho_Click(object sender, RoutedEventArgs e)
        {
            this.tabDonativo.Focus();
        }

        /// <summary>
        /// Shared check for the donation and pickup buttons. It requires an amount, a date, an
        /// amount that parses under `style` and `culture` (for example "1,000" gives 1000) and a
        /// loaded contract. On any failure it reports the problem, sets `donativo` to 0 and returns
        /// false.
        /// </summary>
        private bool ValidateDonativo(out decimal donativo)
        {
            if (tabDonativoComboBox.Text.Length <= 0)
            {
                ShowError(tabDonativoComboBox, "Donativo vacio");
                donativo = 0;
                return false;
            }
            if (tabDonativoFecha.Text.Length <= 0)
            {
                ShowError(tabDonativoComboBox, "Fecha del donativo vacio");
                donativo = 0;
                return false;
            }

            if (!decimal.TryParse(tabDonativoComboBox.Text.Trim(), style, culture, out donativo))
            {
                ShowError(tabDonativoComboBox, "Donativo tiene que ser numeros solamente");
                donativo = 0;
                return false;
            }
            if (this.id_contrato == 0)
            {
                MessageBox.Show("Favor de Escojer un contrato");
                donativo = 0;
                return false;
            }
            return true;
                    
        }
        /// <summary>
        /// Records a pickup. It logs a final donation with the comment "Recojido", then frees every
        /// caucho linked to this contract by setting `caucho_contrato_id` back to 0. It then clears
        /// the form and moves to the Cauchos tab, where the tab-change handler reloads the list if
        /// another tab was current.
        /// </summary>
        private void btnRecojerCauchoReal_Click(object sender, RoutedEventArgs e)
        {
            decimal donativo;
            if (ValidateDonativo(out donativo))
            {
                InsertDonativo(this.id_contrato, donativo, "Recojido", this.tabDonativoFecha.Value);
                // This command runs on the shared `conn` without opening it, relying on
                // `InsertDonativo` having just opened it and left it open.
                MySqlCommand free_caucho = new MySqlCommand("UPDATE cauchos SET caucho_contrato_id = 0 WHERE caucho_contrato_id = @id_contrato;", conn);
                free_caucho.Parameters.AddWithValue("@id_contrato", this.id_contrato);
                free_caucho.ExecuteNonQuery();
                ClearContrato();
                this.tabCauchos.Focus();
            }     
        }
    }


}
