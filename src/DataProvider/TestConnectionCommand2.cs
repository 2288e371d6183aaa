/*
 * Tests either the request's connection or one built from a given connection string. It reports
 * the outcome through the writer's "result" property and puts the connection string in the return
 * item. Only a connection opened here is closed.
 */
using System;

namespace DataProvider {
    class TestConnectionCommand2 {
        public static void TestConnection(SessionInitializer session, ISchemaWriter writer, string connectionString) {
            bool success = false;
            string passed = "false";
            BaseConnection st = null;
            bool isDSN = false;
            Exception ex = null;
            // make connect call
            try {
                // When BoolParser.W returns true for the failwitherror setting, a failed test is
                // rethrown. Otherwise the failure is swallowed and result stays "false".
                success = BoolParser.W(writer.GetString("failwitherror"));

                // use the given connection string, otherwise the request's connection
                bool useConnString = (connectionString != null) && (connectionString.Length > 0);
                if (!useConnString) {
                    st = ProviderHelpers.GetConnection(writer);
                }
                else {
                    st = ProviderHelpers.BuildConnectionProperties(connectionString);
                    session.Initialize(st);
                    st.Open();
                    isDSN = true;
                }

                st.TestConnection();
                passed = "true";
            }
            catch (Exception e) {
                if (success) {
                    throw new ProviderException("testconnection", e.Message);
                }
            }
            finally {
                // set result parameter
                writer.SetProperty("result", passed);

                // create XML result to return
                if (st != null) {
                    writer.GetReturnItem().Set("data:connection", st.GetConnectionString(false));
                }

                // close the connection
                try {
                    // A close error is kept and thrown after the finally block. If the catch block
                    // has already thrown, that throw is never reached and the close error is lost.
                    if (isDSN && st != null) {
                        st.Close();
                    }
                }
                catch (Exception closeError) {
                    ex = closeError;
                }
            }

            if (ex != null) {
                throw new ProviderException("testconnection", ex.Message);
            }
        }

    }
}
