// A command sent over a ProtocolConnection: text (1) or stored procedure call (4).
using System;
using System.Collections.Generic;
using System.Text;

namespace DataProvider {
	internal class ProviderCommand {
		private string sql;
		private int commandType;
		private ProtocolConnection protocol;
		private List<object[]> parameters = new List<object[]>();
		private List<string> placeholders;

		public ProviderCommand(string sql, int commandType, ProtocolConnection protocol) {
			this.sql = sql;
			this.commandType = commandType;
			this.protocol = protocol;
		}

		public void AddParameter(string name, int type, string value) {
			parameters.Add(new object[] { name, type, value, false });
		}

		// An output parameter; an input added before under the same name becomes INOUT.
		public void AddOutputParameter(string name) {
			object[] p = Find(Trim(name));
			if (p != null) {
				p[3] = true;
			} else {
				parameters.Add(new object[] { name, 254, null, true });
			}
		}

		public MySqlResultSet ExecuteReader() {
			bool hasOutput;
			string prelude;
			string text = BuildText(out hasOutput, out prelude);
			StatementBase2 statement = new StatementBase2();
			if (prelude.Length > 0) {
				statement.Initialize(protocol.GetSession(), prelude, protocol.GetLogger());
				statement.ExecuteStatement(null, false);
			}
			statement.Initialize(protocol.GetSession(), text, protocol.GetLogger());
			statement.SetHasOutput(hasOutput);
			MySqlResultSet result = new MySqlResultSet(this, protocol.GetSettings());
			statement.Execute(result);
			return result;
		}

		public int ExecuteNonQuery() {
			MySqlResultSet result = ExecuteReader();
			int affected = result.GetRowsAffected();
			while (result.NextResult()) {
				affected += result.GetRowsAffected();
			}
			return affected;
		}

		// COM_STMT_PREPARE; the result holds the parameter and column fields, its current row is the statement id.
		public MySqlResultSet Prepare() {
			DatabaseConnection session = protocol.GetSession();
			PacketChannel channel = session.GetChannel();
			MemoryByteWriter writer = new MemoryByteWriter();
			writer.WriteByte(22);
			placeholders = new List<string>();
			writer.WriteBytes(session.GetEncoding().GetEncoding().GetBytes(Rewrite(placeholders)));
			channel.Send(ProtocolHelper.WrapPacket(writer.ToArray(), 0), true);
			byte[] first = channel.ReadRaw();
			if (ProtocolHelper.ReadResponseType(first) == MySqlErrorPacket.ErrorMarker) {
				MySqlErrorPacket error = ProtocolHelper.ReadErrorPacket(new MemoryByteReader(first), session.GetCapabilities(), session.GetResponseEncoding());
				throw new ProviderException("Statement", error.FormatError());
			}
			int statementId = first[5] | first[6] << 8 | first[7] << 16 | first[8] << 24;
			int columns = first[9] | first[10] << 8, paramCount = first[11] | first[12] << 8;
			List<byte[]> fields = new List<byte[]>();
			int total = (paramCount > 0 ? paramCount + 1 : 0) + (columns > 0 ? columns + 1 : 0);
			for (int i = 0; i < total; i++) {
				fields.Add(channel.ReadRaw());
			}
			MySqlResultSet result = new MySqlResultSet(this, protocol.GetSettings());
			result.Reset(session, new Packet(fields));
			result.ReadParameterAndColumnFields(paramCount, columns);
			result.SetCurrentRow(statementId);
			return result;
		}

		// The SQL text with parameters as literals; a procedure becomes CALL plus a SELECT of its outputs.
		private string BuildText(out bool hasOutput, out string prelude) {
			hasOutput = false;
			prelude = "";
			if (commandType == 4) {
				StringBuilder set = new StringBuilder(), call = new StringBuilder("CALL ").Append(sql).Append("(");
				StringBuilder select = new StringBuilder();
				for (int i = 0; i < parameters.Count; i++) {
					object[] p = parameters[i];
					string var = "@_p_" + Trim((string)p[0]);
					if (i > 0) call.Append(", ");
					if ((bool)p[3]) {
						if (p[2] != null) set.Append(set.Length == 0 ? "SET " : ", ").Append(var).Append(" = ").Append(Literal(p));
						call.Append(var);
						select.Append(select.Length == 0 ? "SELECT " : ", ").Append(var).Append(" AS `").Append(Trim((string)p[0]).Replace("`", "``")).Append("`");
					} else {
						call.Append(Literal(p));
					}
				}
				call.Append(")");
				hasOutput = select.Length > 0;
				prelude = set.ToString();
				return hasOutput ? call + "; " + select : call.ToString();
			}
			return parameters.Count == 0 ? sql : Rewrite(null);
		}

		// Writes each @name or ? outside quotes as its literal, or as ? recording the names when names is given.
		private string Rewrite(List<string> names) {
			StringBuilder b = new StringBuilder();
			int next = 0;
			for (int i = 0; i < sql.Length; i++) {
				char c = sql[i];
				if (c == '\'' || c == '"' || c == '`') {
					int end = i + 1;
					while (end < sql.Length && sql[end] != c) {
						if (sql[end] == '\\' && c != '`') end++;
						end++;
					}
					b.Append(sql, i, Math.Min(end + 1, sql.Length) - i);
					i = end;
				} else if (c == '?' && (names != null || next < parameters.Count)) {
					if (names != null) {
						names.Add(null);
						b.Append('?');
					} else {
						b.Append(Literal(parameters[next++]));
					}
				} else if (c == '@' && (i + 1 >= sql.Length || sql[i + 1] != '@') && (i == 0 || sql[i - 1] != '@')) {
					int end = i + 1;
					while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_' || sql[end] == '$')) end++;
					string name = sql.Substring(i + 1, end - i - 1);
					object[] p = Find(name);
					if (names != null && end > i + 1) {
						names.Add(name);
						b.Append('?');
					} else if (p != null && !(bool)p[3]) {
						b.Append(Literal(p));
					} else {
						b.Append(sql, i, end - i);
					}
					i = end - 1;
				} else {
					b.Append(c);
				}
			}
			return b.ToString();
		}

		// The given parameters in the order of the placeholders of the prepared text.
		public ExpressionList<EvdeFen.Sql.QueryParameter> OrderParameters(ExpressionList<EvdeFen.Sql.QueryParameter> given) {
			if (placeholders == null || given == null) return given;
			ExpressionList<EvdeFen.Sql.QueryParameter> ordered = new ExpressionList<EvdeFen.Sql.QueryParameter>();
			for (int i = 0; i < placeholders.Count; i++) {
				EvdeFen.Sql.QueryParameter match = placeholders[i] == null && i < given.GetCount() ? given.GetItem(i) : null;
				for (int j = 0; match == null && j < given.GetCount(); j++) {
					if (string.Equals(Trim(given.GetItem(j).GetName()), placeholders[i], StringComparison.OrdinalIgnoreCase)) match = given.GetItem(j);
				}
				ordered.Add(match ?? new EvdeFen.Sql.QueryParameter(placeholders[i], null));
			}
			return ordered;
		}

		private static string Trim(string name) {
			return name != null && name.StartsWith("@") ? name.Substring(1) : name;
		}

		private object[] Find(string name) {
			foreach (object[] p in parameters) {
				if (string.Equals(Trim((string)p[0]), name, StringComparison.OrdinalIgnoreCase)) return p;
			}
			return null;
		}

		private static string Literal(object[] p) {
			string value = (string)p[2];
			int type = (int)p[1];
			if (value == null) return "NULL";
			if (type == 16) {
				return (value == "1" || StringHelper.EqualsIgnoreCase(value, "true")) ? "1" : "0";
			}
			if (type == 252) {
				return "X'" + value + "'";
			}
			decimal d;
			if ((type == 1 || type == 2 || type == 3 || type == 8) && decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) {
				return value;
			}
			return "'" + value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\0", "\\0") + "'";
		}
	}
}
