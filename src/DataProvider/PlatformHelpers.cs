/*
 * Implements handlers for the mirorel:continue and mirorel:default script elements, the exceptions
 * they raise, a holder of export text options, and a writer that streams result rows as CSV or
 * TSV. Each element handler checks in its constructor where and how the element may appear,
 * flushes the core and records the element's line before acting, and renders itself into a code
 * writer for the log. The CSV/TSV writer expects Initialize first, which picks the delimiter,
 * download name and column list. Each ProcessItem then appends one row, with the header before the
 * first, and sends the buffer to the core's writer at once.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Management;
using System.Windows.Forms;

namespace DataProvider {
  #region ContinueStatement - mirorel:continue

  /// <summary>
  /// A handler for the "mirorel:continue" statement element.
  /// </summary>
  internal sealed class ContinueStatement : ICacheWriter {
    /// <summary>
    /// The parsed element.
    /// </summary>
    private ElementNode targetParsedElement;

    /// <summary>
    /// Creates the handler for the parsed element.
    /// </summary>
    /// <param name="parsedElement">The parsed element.</param>
    public ContinueStatement(ElementNode parsedElement) {
      targetParsedElement = parsedElement;

      // Any attribute makes the element invalid, and a null Attributes list counts as none. A null
      // element throws NullReferenceException here when its Attributes are read.
      if (parsedElement.Attributes != null && parsedElement.Attributes.Size() > 0) throw new MirorelSyntaxException("mirorel:continue", "mirorel:continue should not have any attributes.", targetParsedElement);
    }

    /// <summary>
    /// Executes the procedure.
    /// </summary>
    /// <param name="core">The executing core.</param>
    public void Execute(ScriptContext core) {
      // Flush and the result code are set before the throw below, because this method never
      // returns normally.
      core.Flush();

      core.SetResultCode(targetParsedElement.Line);

      // Always throws, so control leaves through the exception. Whatever runs this handler must
      // catch BreakException to resume after the element.
      throw new BreakException(targetParsedElement);
    }

    /// <summary>
    /// Logs the element to the operation log.
    /// </summary>
    /// <param name="containerObject">The container element.</param>
    public void WriteOutput(CodeWriter containerObject) {
      // The member is written only for a non-null element, but the empty statement is ended either
      // way, so the log always gets a terminator.
      if (targetParsedElement != null) containerObject.WriteMember(targetParsedElement).NewLine();

      containerObject.Write("").EndStatement();
    }
    }
  #endregion

  #region ExportOptions/BreakException - mirorel:break

  /// <summary>
  /// Holds a set of text options and attributes.
  /// </summary>
  internal sealed class ExportOptions {
    /// <summary>
    /// Every text field starts as an empty string rather than null, so a reader can call string
    /// methods on an unset field.
    /// </summary>
    public string HeaderText = "";
    public string TextValue = "";
    public string Path = "";
    public string Extension = "";
    public string Format = "";
    public string Address = "";
    public string OutputName = "";
    public string BaseName = "";
    public string NameText = "";
    public string Value = "";
    public string Key = "";
    public string Unit = "";

    public HeaderCollection Attributes = new HeaderCollection();
  }

  /// <summary>
  /// Because it derives from MirorelSyntaxException, a catch for syntax errors also receives breaks
  /// unless a catch for BreakException comes before it.
  /// </summary>
  internal sealed class BreakException : MirorelSyntaxException {
    /// <summary>
    /// Represents the exception thrown as a break statement.
    /// </summary>
    internal BreakException(ElementNode parsedElement) : base("mirorel:break", "mirorel:break can only be used within a loop or call.", parsedElement) { }
}

  #endregion

  #region ItemReadOnlyException/ErrorCopy/CsvResponseWriter/DefaultStatement - csv, tsv and mirorel:default

  /// <summary>
  /// Represents an exception thrown by a read-only object.
  /// </summary>
  internal sealed class ItemReadOnlyException : ProviderException {
    /// <summary>
    /// Represents the exception thrown as an item is modified.
    /// </summary>
    internal ItemReadOnlyException() : base("mirorel:item", "This item cannot be modified.") {}
}

  /// <summary>
  /// Copies the code, message and details of another exception.
  /// </summary>
  internal sealed class ErrorCopy : ProviderException {
    /// <summary>
    /// Builds a new exception from the code, message and detail read off ex. A null ex throws
    /// NullReferenceException while these base arguments are evaluated.
    /// </summary>
    internal ErrorCopy(ProviderException ex) : base(ex.GetCode(), ex.GetMessage(), ex.GetDetail()) {}
}

  /// <summary>
  /// Writes results as a comma- or tab-separated response.
  /// </summary>
  internal sealed class CsvResponseWriter : IStatementWriter, IParameterBinder {
    /// <summary>
    /// This is a comma until Initialize switches it to a tab for any format other than csv. Escape
    /// and both the header and row separators read it.
    /// </summary>
    private char delimiter = ',';

    /// <summary>
    /// Holds pending output. WriteToResponse sends it and replaces it with a fresh builder after
    /// each successful write.
    /// </summary>
    private SqlTextBuilder text = new SqlTextBuilder();
    private bool excludeRss = false;
    /// <summary>
    /// Built once, on the first row, and never cleared, so the header line appears only at the
    /// start of the stream.
    /// </summary>
    private string header = "";

    /// <summary>
    /// Set by Initialize from requested names, kept in the given order and lowercased. When it is
    /// null, the first row's own names are used, sorted.
    /// </summary>
    private NodeList selectedColumns;
    /// <summary>
    /// A null value here marks the first call. After that row, the written columns stay fixed for
    /// the rest of the stream, even if later rows have other columns.
    /// </summary>
    private NodeList outputColumns = null;

    private void WriteRow(ElementInfo resultSet) {
      bool first;
      int i;
      string columnName;
      ColumnInfo2 qn;
      string val;

      if (outputColumns == null) {
        outputColumns = new NodeList();

        if (selectedColumns == null) {
          selectedColumns = resultSet.GetNames(null, false);
          if (selectedColumns.Size() > 0) selectedColumns.Sort();
        }

        first = true;

        for (i = 0; i < selectedColumns.Size(); i++) {
          columnName = (string)selectedColumns.ItemAt(i);
          qn = Helpers.ParseName(columnName);
          // A column whose name ParseName can't parse is dropped from both the header and the
          // rows. A column without a prefix is always kept.
          if (qn != null &&
            (qn.Prefix == null ||
             !(qn.Prefix.Equals("rss") && excludeRss))) {
            // rss columns are skipped when the "ex_non_rss" option is set

            if (!first) {
              this.header += this.delimiter;
            } else first = false;

            outputColumns.Add(columnName);

            // The header uses qn.Name, while cell values are looked up by the full column name, so
            // the header text can differ from the lookup key.
            this.header += Escape(qn.Name);
            continue;
          }
        }

        // The header ends with a line break but data rows don't, because ProcessItem puts the
        // break before each row after the first. For example, two rows give id,title CRLF 1,a CRLF
        // 2,b with no trailing break.
        text.Append(this.header);
        text.Append(newLine);
      }

      for (i = 0; i < outputColumns.Size(); i++) {
        if (i != 0) text.Append(this.delimiter);

        val = (string)outputColumns.ItemAt(i);

        // Each cell joins all the values of that column with spaces, then escapes the result.
        text.Append(Escape(JoinValues(resultSet.GetValues(val, true))));
      }
    }

    /// <summary>
    /// Quotes the field only when it holds the current delimiter or a double quote. It doubles each
    /// quote and drops CR and LF, so a cell never spans lines. With a comma delimiter, a,"b"
    /// becomes "a,""b""", while with a tab a,b stays unquoted. A null str throws at the first
    /// IndexOf.
    /// </summary>
    private string Escape(string str) {
      string s = "";

      bool containsDelimiter = false;
      bool containsQuotes = false;

      if (str.IndexOf(this.delimiter) != -1) containsDelimiter = true;
      if (str.IndexOf('\"') != -1) containsQuotes = true;

      if (containsDelimiter || containsQuotes) s += "\"";

      for (int i = 0; i < str.Length; i++) {
        char c = str[i];
        if (c == '\"')
          s += "\"\"";
        else if (c == '\r') {
          continue;
        } else if (c == '\n') {
          continue;
        } else s += c;
      }

      if (containsDelimiter || containsQuotes) s += "\"";

      return s;
    }

    /// <summary>
    /// Writes a "result" response to the HTTP response.
    /// </summary>
    /// <param name="core">The executing core.</param>
    /// <param name="resultSet">The result from the execution.</param>
    public void ProcessItem(ScriptContext core, ElementInfo resultSet)
    {
      // itemCount counts rows, not errors, so the first row starts without a line break.
      if (itemCount != 0) text.Append(newLine);

      WriteRow(resultSet);

      itemCount++;

      // Writing after every row streams the output instead of holding the whole result set.
      WriteToResponse(core);
    }

    /// <summary>
    /// Does nothing.
    /// </summary>
    /// <param name="core">A placeholder</param>
    public void Flush(ScriptContext core) { }

    private int itemCount = 0;
    private string newLine = "\r\n";

    private void WriteToResponse(ScriptContext core)
    {
      try
      {
        byte[] buffer = ByteConverter.GetBytes(text.ToString());
        if (!(core.Writer == null))
        {
          core.Writer.Write(buffer);
          core.Writer.Flush();
        }

        // The buffer is reset even when there is no writer, so text never carries over to the next
        // write. If the write throws, the buffer is kept and the error is wrapped.
        text = new SqlTextBuilder();
      }
      catch (Exception ex)
      {
        throw new ProviderException("mirorel:console_repsonse",
          "Unable to write csv/tsv to the response.The write failed because of the following error." +
          ExceptionFormatter.Format(ex)
        );
      }
    }

    /// <summary>
    /// A null or empty list gives an empty string, and a single value is returned as it is. Several
    /// values are joined by single spaces, so ["a","b"] gives "a b".
    /// </summary>
    private string JoinValues(NodeList cellValues) {
      string val = "";

      if (cellValues != null) {
        if (cellValues.Size() == 1) {
          val = (string)cellValues.ItemAt(0);
        } else for (int i = 0; i < cellValues.Size(); i++) {
          if (i != 0) val += " ";
          val += (string)cellValues.ItemAt(i);
        }
      }

      return val;
    }

    /// <summary>
    /// Writes an "exception" response to the HTTP response.
    /// </summary>
    /// <param name="core">The executing core.</param>
    /// <param name="ex">The exception caught in the execution.</param>
    public void WriteError(ScriptContext core, ProviderException ex)
    {
      // An error line goes on a new line after earlier rows. It doesn't raise itemCount, and if no
      // row came first, no header is written before it.
      if (itemCount != 0) text.Append(newLine);

      text.Append(Escape("mirorel:ecode:: " + ex.GetCode()));
      text.Append(this.delimiter);
      text.Append(Escape("mirorel:emessage:: " + ex.GetMessage()));

      WriteToResponse(core);
    }

    /// <summary>
    /// Prepares the response: sets the download file name, the delimiter and the columns to write.
    /// </summary>
    /// <param name="core">The executing core.</param>
    public void Initialize(ScriptContext core) {
      // Only the exact format csv selects commas. Any other value, including tsv, gives tabs.
      string suffix = core.ResponseOptions.Format;
      string fileName, resultName;
      int sIndex, eIndex;

      if (Helpers.HasOption("ex_non_rss", core.ResponseOptions)) {
        excludeRss = true;
      }

      fileName = null;
      resultName = null;

      if (Helpers.HasOption("filename", core.ResponseOptions)) {
        string op = core.ResponseOptions.Options;
        // The value starts one character past the eight-letter option name and is bounded by the
        // next tab, since entries in Options are tab-separated. The two-argument call is used when
        // no later tab exists.
        sIndex = op.IndexOf("filename") + 9;
        eIndex = op.IndexOf('\t', sIndex);

        if (eIndex > sIndex) {
          fileName = StringHelper.Substring(op, sIndex, eIndex);
        } else fileName = StringHelper.Substring(op, sIndex);
      } else {
        // Without a filename option, the meta item's rss:title, when present, names the download.
        ElementInfo resultSet = core.GetMetaItem();
        resultName = resultSet.GetValue("rss:title");
      }

      if (suffix.Equals("csv")) {
        string name = "melmetro.csv";

        if (fileName != null) {
          name = fileName;
        } else if (resultName != null) {
          name = resultName + ".csv";
        }

        // The header is set only when FindItem("") returns an item; otherwise the computed name
        // goes unused.
        if (core.FindItem("") != null) core.FindItem("").SetHeader("Content-Disposition", "attachment; filename=" + name);

        this.delimiter = ',';
      } else {
        string name = "melmetro.tsv";

        if (fileName != null) {
          name = fileName;
        } else if (resultName != null) {
          name = resultName + ".tsv";
        }

        if (core.FindItem("") != null) core.FindItem("").SetHeader("Content-Disposition", "attachment; filename=" + name);

        this.delimiter = '\t';
      }

      // Column names in the meta item take priority. The columnnames option is read only when the
      // meta value is empty.
      string columnNames = core.PeekMeta().GetValue("prov:columnnames");
      if (ValueHelper.IsEmpty(columnNames) && Helpers.HasOption("columnnames", core.ResponseOptions)) {
        string op = core.ResponseOptions.Options;
        // The same offset rule as filename applies: the option name's length plus one separator
        // character.
        sIndex = op.IndexOf("columnnames") + "columnnames".Length + 1;
        eIndex = op.IndexOf('\t', sIndex);

        if (eIndex > sIndex) {
          columnNames = StringHelper.Substring(op, sIndex, eIndex);
        } else columnNames = StringHelper.Substring(op, sIndex);
      }

      if (!ValueHelper.IsEmpty(columnNames)) {
        selectedColumns = new NodeList();

        string[] columns = ValueHelper.Split(columnNames, true, ',');

        foreach (string cname in columns) {
          // Names are lowercased and kept in request order, unlike the fallback list, which
          // WriteRow sorts.
          selectedColumns.Add(cname.ToLower());
        }
      }
      }
    }

  /// <summary>
  /// Represents a "mirorel:default" element within an "mirorel:select" element.
  /// </summary>
  internal sealed class DefaultStatement : ICacheWriter {

    #region DefaultStatement
    private ElementNode element;

    public DefaultStatement(ElementNode bracket) {
      element = bracket;
            
      ScriptRunner.Validate(element.GetParent());

      // Only a direct child of mirorel:select is allowed. Any other parent raises a syntax error
      // that names that parent.
      bool validCondition = element.GetParent().GetName().Equals("mirorel:select");

      if (!validCondition)
        throw new MirorelSyntaxException("mirorel:default", "mirorel:default cannot be a child of " + element.GetParent().GetName() + ".", element);
    }

    // execute every child statement
    public void Execute(ScriptContext core) {
      // Like the continue handler, this flushes and records its line before running the children.
      core.Flush();

      core.SetResultCode(element.Line);
      NodeList simVal = element.GetChildren();
      
      NodeEnumerator siteSims = simVal.Iterate();

      while (siteSims.HasNext()) {
        ElementNode simElement = (ElementNode)siteSims.Next();

        // Children run in document order. A child with a null Handler is skipped, and a Handler
        // that isn't an ICacheWriter throws InvalidCastException.
        ICacheWriter caseObject = (ICacheWriter)simElement.Handler;

        if (caseObject != null) caseObject.Execute(core);
      }
    }

    // output the expressions in the log
    public void WriteOutput(CodeWriter writer) {
      // The log gets a comment line marking the default branch, followed by each child's own
      // output in order.
      writer.WriteComment("mirorel:default").NewLine();
      
      NodeList children = element.GetChildren();
      NodeEnumerator enumerator = children.Iterate();
      while (enumerator.HasNext()) {
        ElementNode child = (ElementNode) enumerator.Next();

        ICacheWriter statement = (ICacheWriter) child.Handler;

        if(statement != null) statement.WriteOutput(writer);
      }

    }
    #endregion

  }

  #endregion
}
