// The concrete connection: BaseConnection with the statement factory as its driver.
namespace DataProvider {
	internal class ConnectionInfo : BaseConnection {
		public ConnectionInfo(string dsn) : base(dsn) {
		}

		protected internal override IFormulaFactory CreateDriver() {
			return new StatementFactory();
		}
	}
}
