namespace DataProvider
{
	/// <summary>
	/// The OK response packet.
	/// </summary>
	internal class OkPacket : MySqlPacketBase
	{
		/// <summary>
		/// Affected rows.
		/// </summary>
		private int affectedRows;

		/// <summary>
		/// Last insert id.
		/// </summary>
		private int insertId;

		/// <summary>
		/// Warnings.
		/// </summary>
		private short warnings;

		/// <summary>
		/// Status.
		/// </summary>
		private short status;

		/// <summary>
		/// Message.
		/// </summary>
		private string message;

		/// <summary>
		/// Initialize.
		/// </summary>
		/// <param name="affected">Affected rows.</param>
		/// <param name="lastInsertId">Last insert id.</param>
		/// <param name="warningCount">Warnings.</param>
		/// <param name="statusFlags">Status.</param>
		/// <param name="info">Message.</param>
		/// <returns>Execute result.</returns>
		public int Initialize(int affected, int lastInsertId, short warningCount, short statusFlags, string info)
		{
			affectedRows = affected;
			insertId = lastInsertId;
			warnings = warningCount;
			status = statusFlags;
			message = info;
			int result = 0;
			return result;
		}

		/// <summary>
		/// Get affected rows.
		/// </summary>
		/// <returns>Affected rows.</returns>
		public int GetAffectedRows()
		{
			int rows;
			rows = affectedRows;

			return rows;
		}

		/// <summary>
		/// Get last insert id.
		/// </summary>
		/// <returns>Insert id.</returns>
		public int GetInsertId()
		{
			int id;
			id = insertId;

			return id;
		}

		/// <summary>
		/// Shared counter.
		/// </summary>
		public static int Count = 0;
	}
}
