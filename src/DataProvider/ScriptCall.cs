using System;
using System.Data;

namespace DataProvider {
  /// <summary>
  /// A class implementing the core methods for RSScript.
  /// </summary>
  internal sealed class ScriptCall : ISchemaWriter {
    #region Members

    /// <summary>
    /// Receives the ResultSet items that are produced.
    /// </summary>
    private IParameterBinder binder = null;

    /// <summary>
    /// The core that the item is created on.
    /// </summary>
    private ScriptContext core = null;

    /// <summary>
    /// The "gets" parameters.
    /// </summary>
    private CacheRowWriter inputItem = null;

    /// <summary>
    /// The two-dimensional columns.
    /// </summary>
    private CacheRowWriter returnItem = null;

    /// <summary>
    /// The "sets" parameters.
    /// </summary>
    private CacheRowWriter resultItem = null;

    #endregion

    #region Constructors

    /// <summary>
    /// Instantiates the item from an MelmeTro core.
    /// </summary>
    /// <param name="core">The core that the items is created on.</param>
    public ScriptCall(ScriptContext core) {
      this.core = core;
      ElementInfo row = core.PeekLocal();

      if (row != null) {
        this.resultItem = new CacheRowWriter(row);
        this.resultItem.SetWritable(true);
      }

      row = core.PeekOutput();

      if (row != null) {
        this.inputItem = new CacheRowWriter(row);
      }

      row = core.PeekMeta();

      if (row != null) {
        this.returnItem = new CacheRowWriter(row);
        this.returnItem.SetWritable(true);
      }

      this.binder = core.PeekProcessor();
    }

    /// <summary>
    /// Instantiates the item from another RSScript.
    /// </summary>
    /// <param name="core">The core that the items is created on.</param>
    /// <param name="parameters">The "gets" parameters</param>
    /// <param name="updates">The "sets" parameters</param>
    /// <param name="columns">The two-dimensional columns</param>
    /// <param name="output">The ResultSet output parameter</param>
    public ScriptCall(ScriptContext core, CacheRowWriter parameters, CacheRowWriter updates, CacheRowWriter columns, IParameterBinder output) {
      this.core = core;
      resultItem = updates;
      resultItem.SetWritable(true);

      inputItem = parameters;

      returnItem = columns;
      returnItem.SetWritable(true);

      binder = output;
    }

    #endregion

    #region Methods exposed to RSScripts

    /// <summary>
    /// Executes a procedure or function
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    public void Invoke(string operationName) {
      if (operationName == null) throw new ProviderException("mirorel:call", "The operation must be specified.");
      core.RunScript(operationName, null, null, null, null);
    }

    /// <summary>
    /// Executes a procedure or function using a direct query string.
    /// </summary>
    /// <param name="operation">The operation path.</param>
    public void Invoke(INamedNode operation) {
      if (operation == null) throw new ProviderException("mirorel:call", "The operation must be specified.");
      core.RunCommand(operation, null, null, null, null);
    }

    /// <summary>
    /// Executes a procedure or function asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    public void Run(string operationName) {
      RunAsync(operationName, null, null, null, null);
    }

    /// <summary>
    /// Executes an operation using a direct query string and a ResultSet parameter.
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    public void InvokeWithItem(INamedNode operation, IValueBag newResultSetInput) {
      InvokeCore(null, operation, newResultSetInput);
    }

    /// <summary>
    /// Executes a procedure with the specified parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    public void InvokeWithItem(string operationName, IValueBag newResultSetInput) {
      InvokeCore(operationName, null, newResultSetInput);
    }

    /// <summary>
    /// Executes a procedure with the specified parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="query">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    public void InvokeCore(string operationName, INamedNode query, IValueBag newResultSetInput) {
      CacheRowWriter newResultSet = null;
      if (operationName == null && query == null) throw new ProviderException("mirorel:call", "The operation must be specified.");

      if (newResultSetInput == null) {
        newResultSetInput = new CacheRowWriter(new ElementInfo());
      }

      if (newResultSetInput is CacheRowWriter) {
        newResultSet = (CacheRowWriter)newResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (operationName != null) core.RunScript(operationName, newResultSet.GetElement(), null, null, null);
      else core.RunCommand(query, newResultSet.GetElement(), null, null, null);
    }

    /// <summary>
    /// Executes a procedure with the specified parameters asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    public void RunWithItem(string operationName, IValueBag newResultSetInput) {
      RunAsync(operationName, newResultSetInput, null, null, null);
    }

    /// <summary>
    /// Executes a procedure.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="consumer">Callback for the results.</param>
    public void InvokeWithOptions(string operationName, IValueBag newResultSetInput, IValueConsumer consumer) {
      InvokeCoreWithOptions(operationName, null, newResultSetInput, consumer);
    }

    /// <summary>
    /// Executes a procedure.
    /// </summary>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="consumer">Callback for the results.</param>
    public void InvokeWithOptions(INamedNode operation, IValueBag newResultSetInput, IValueConsumer consumer) {
      InvokeCoreWithOptions(null, operation, newResultSetInput, consumer);
    }

    /// <summary>
    /// Executes a procedure with a callback function.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    public void InvokeCoreWithOptions(string operationName, INamedNode operation, IValueBag newResultSetInput, IValueConsumer callback) {
      CacheRowWriter newResultSet = null;
      ResultHandler cback = null;
      if (operationName == null && operation == null) throw new ProviderException("mirorel:call", "The operation must be specified.");

      if (newResultSetInput == null) {
        newResultSetInput = new CacheRowWriter(new ElementInfo());
      }

      if (newResultSetInput is CacheRowWriter) {
        newResultSet = (CacheRowWriter)newResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      cback = new ResultHandler(callback);

      if (operationName != null) core.RunScript(operationName, newResultSet.GetElement(), cback, null, null);
      else core.RunCommand(operation, newResultSet.GetElement(), cback, null, null);
    }

    /// <summary>
    /// Executes a procedure with a callback function asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    public void RunWithOptions(string operationName, IValueBag newResultSetInput, IValueConsumer callback) {
      RunAsync(operationName, newResultSetInput, callback, null, null);
    }

    /// <summary>
    /// Executes a Procedure with a callback and ResultSet parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    public void InvokeWithOutput(string operationName, IValueBag newResultSetInput, IValueConsumer callback, IValueBag updatedResultSetInput) {
      InvokeCoreWithOutput(operationName, null, newResultSetInput, callback, updatedResultSetInput);
    }

    /// <summary>
    /// Executes a procedure path with a callback and ResultSet parameters.
    /// </summary>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    public void InvokeWithOutput(INamedNode operation, IValueBag newResultSetInput, IValueConsumer callback, IValueBag updatedResultSetInput) {
      InvokeCoreWithOutput(null, operation, newResultSetInput, callback, updatedResultSetInput);
    }

    /// <summary>
    /// Executes a Procedure with a callback and ResultSet parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    public void InvokeCoreWithOutput(string operationName, INamedNode operation, IValueBag newResultSetInput, IValueConsumer callback, IValueBag updatedResultSetInput) {
      CacheRowWriter newResultSet = null;
      CacheRowWriter updatedResultSet = null;
      ResultHandler cback;

      if (operationName == null && operation == null) throw new ProviderException("mirorel:call", "The operation must be specified.");

      if (newResultSetInput == null) {
        newResultSetInput = new CacheRowWriter(new ElementInfo());
      }

      if (updatedResultSetInput == null) {
        updatedResultSetInput = new CacheRowWriter(new ElementInfo());
        ((CacheRowWriter)updatedResultSetInput).SetWritable(true);
      }

      if (newResultSetInput is CacheRowWriter) {
        newResultSet = (CacheRowWriter)newResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (updatedResultSetInput is CacheRowWriter) {
        updatedResultSet = (CacheRowWriter)updatedResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (!updatedResultSet.IsWritable())
        throw new ProviderException("mirorel:call", "Input item cannot be used as an output item for another operation.");

      cback = null;
      cback = new ResultHandler(callback);

      if (operationName != null) core.RunScript(operationName, newResultSet.GetElement(), cback, updatedResultSet.GetElement(), null);
      else core.RunCommand(operation, newResultSet.GetElement(), cback, updatedResultSet.GetElement(), null);
    }

    /// <summary>
    /// Executes a procedure with a callback and ResultSet parameters asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    public void RunWithOutput(string operationName, IValueBag newResultSetInput, IValueConsumer callback, IValueBag updatedResultSetInput) {
      RunAsync(operationName, newResultSetInput, callback, updatedResultSetInput, null);
    }

    /// <summary>
    /// Executes an operation with a direct query string using callback and ResultSet parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    /// <param name="statusResultSetInput">The ResultSet for status information.</param>
    public void InvokeWithTwoOutputs(string operationName, IValueBag newResultSetInput, IValueConsumer callback,
      IValueBag updatedResultSetInput, IValueBag statusResultSetInput) {
      InvokeCoreWithTwoOutputs(operationName, null, newResultSetInput, callback, updatedResultSetInput, statusResultSetInput);
    }

    /// <summary>
    /// Executes a procedure with a callback and ResultSet parameters.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    /// <param name="statusResultSetInput">The ResultSet for status information.</param>
    public void InvokeCoreWithTwoOutputs(string operationName, INamedNode operation, IValueBag newResultSetInput, IValueConsumer callback,
      IValueBag updatedResultSetInput, IValueBag statusResultSetInput) {

      CacheRowWriter newResultSet = null;
      CacheRowWriter updatedResultSet = null;
      CacheRowWriter statusResultSet = null;
      ResultHandler cback;

      if (operationName == null && operation == null) throw new ProviderException("mirorel:call", "The operation must be specified.");

      if (newResultSetInput == null) {
        newResultSetInput = new CacheRowWriter(new ElementInfo());
      }

      if (updatedResultSetInput == null) {
        updatedResultSetInput = new CacheRowWriter(new ElementInfo());
        ((CacheRowWriter)updatedResultSetInput).SetWritable(true);
      }

      if (statusResultSetInput == null) {
        statusResultSetInput = new CacheRowWriter(new ElementInfo());
        ((CacheRowWriter)statusResultSetInput).SetWritable(true);
      }

      if (newResultSetInput is CacheRowWriter) {
        newResultSet = (CacheRowWriter)newResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (updatedResultSetInput is CacheRowWriter) {
        updatedResultSet = (CacheRowWriter)updatedResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (statusResultSetInput is CacheRowWriter) {
        statusResultSet = (CacheRowWriter)statusResultSetInput;
      } else throw new ProviderException("mirorel:call", "The input item used with the call is not a valid MelmeTro item.");

      if (!updatedResultSet.IsWritable())
        throw new ProviderException("mirorel:call", "Input item cannot be used as an output item for another operation.");

      if (!statusResultSet.IsWritable())
        throw new ProviderException("mirorel:call", "Input item cannot be used as an output item for another operation.");

      cback = null;
      cback = new ResultHandler(callback);

      if (operationName != null) core.RunScript(operationName, newResultSet.GetElement(), cback, updatedResultSet.GetElement(), statusResultSet.GetElement());
      else core.RunCommand(operation, newResultSet.GetElement(), cback, updatedResultSet.GetElement(), statusResultSet.GetElement());
    }

    /// <summary>
    /// Executes a procedure with a callback and ResultSet parameters asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <param name="callback">Callback for the results.</param>
    /// <param name="updatedResultSetInput">The ResultSet of new (or updated) columns.</param>
    /// <param name="statusResultSetInput">The ResultSet for status information.</param>
    public void RunAsync(string operationName, IValueBag newResultSetInput, IValueConsumer callback,
      IValueBag updatedResultSetInput, IValueBag statusResultSetInput) {
      if (operationName == null) throw new ProviderException("mirorel:callasync", "The operation must be specified.");

      ElementInfo newResultSet = null;
      ElementInfo updatedResultSet = null;
      ElementInfo statusResultSet = null;

      if (newResultSetInput != null) newResultSet = ((CacheRowWriter)newResultSetInput).GetElement();
      if (updatedResultSetInput != null) updatedResultSet = ((CacheRowWriter)updatedResultSetInput).GetElement();
      if (statusResultSetInput != null) statusResultSet = ((CacheRowWriter)statusResultSetInput).GetElement();

      if (updatedResultSetInput != null && !((CacheRowWriter)updatedResultSetInput).IsWritable())
        throw new ProviderException("mirorel:call", "Input item cannot be used as an output item for another operation.");

      if (statusResultSetInput != null && !((CacheRowWriter)statusResultSetInput).IsWritable())
        throw new ProviderException("mirorel:call", "Input item cannot be used as an output item for another operation.");

      core.Dispatch(operationName, newResultSet, callback, updatedResultSet, statusResultSet);
    }

    /// <summary>
    /// Removes the specified column from the ResultSet being created.
    /// </summary>
    /// <param name="columnName">The name of the column to remove from the ResultSet.</param>
    public void ResetItem(string columnName) {
      resultItem.Remove(columnName);
    }

    /// <summary>
    /// Creates a new empty MelmeTro item.
    /// </summary>
    /// <returns>An MelmeTro item.</returns>
    public IValueBag CreateItem() {
      ElementInfo row = new ElementInfo();
      CacheRowWriter item = new CacheRowWriter(row);
      item.SetWritable(true);
      IValueBag resultSetItem = item;
      return resultSetItem;
    }

    /// <summary>
    /// Gets the MelmeTro core
    /// </summary>
    /// <returns>The core.</returns>
    public ScriptContext GetContext() {
      ScriptContext context = core;
      return context;
    }

    /// <summary>
    /// Executes a select query against the data sources in the specified Virtual Table.
    /// </summary>
    /// <param name="query">The query to run.</param>
    /// <param name="newResultSetInput">The Item containing the inputs.</param>
    /// <returns>The items of the ResultSet generated.</returns>
    public IValueBag[] QueryItems(string query, IValueBag newResultSetInput) {
      RemoteCall node = new RemoteCall(core, ((string)core.ContextStack.Peek()), query);
      IValueBag[] resultSetItems = ExecuteQuery(node, newResultSetInput, null);
      return resultSetItems;
    }

    /// <summary>
    /// Executes a select query against the data sources in the specified Virtual Table
    /// using the variables in the supplied input item.
    /// </summary>
    /// <param name="query">The query to run.</param>
    /// <param name="newResultSetInput">The Item containing the inputs.</param>
    /// <param name="updatedResultSetInput">The Item to update with the ResultSet.</param>
    /// <returns>The items of the ResultSet generated.</returns>
    public IValueBag[] QueryItemsWithInput(string query, IValueBag newResultSetInput, IValueBag updatedResultSetInput) {
      RemoteCall node = new RemoteCall(core, ((string)core.ContextStack.Peek()), query);
      IValueBag[] resultSetItems = ExecuteQuery(node, newResultSetInput, updatedResultSetInput);
      return resultSetItems;
    }

    /// <summary>
    /// Gets the Transformed value for a given column.
    /// </summary>
    /// <param name="columnName">The column to retrieve the value for.</param>
    /// <returns>The transformed value.</returns>
    public string GetString(string columnName) {
      string value = this.inputItem.GetValue(columnName);
      return value;
    }

    /// <summary>
    /// Gets the Transformed value for a given column.
    /// </summary>
    /// <param name="columnName">The column to retrieve the value for.</param>
    /// <param name="occurrence">The zero-based occurrence of the column.</param>
    /// <returns>The transformed value.</returns>
    public string GetStringAt(string columnName, int occurrence) {
      string value = this.inputItem.GetValueAt(columnName, occurrence);
      return value;
    }

    /// <summary>
    /// Gets the number of occurrences of a given column.
    /// </summary>
    /// <param name="columnName">The column to retrieve the number of occurrences for.</param>
    /// <returns>The number of occurrences of the given column.</returns>
    public int GetInt(string columnName) {
      int value = this.inputItem.GetCount(columnName);
      return value;
    }

    /// <summary>
    /// Gets the Item with the "gets" parameters.
    /// </summary>
    /// <returns>The item with the "gets" parameters.</returns>
    public IValueBag GetInputItem() {
      IValueBag newResultSetInput = this.inputItem;
      return newResultSetInput;
    }

    /// <summary>
    /// Gets the Item with the two-dimensional columns to use as parameters.
    /// </summary>
    /// <returns>The item with the two-dimensional columns to use as parameters.</returns>
    public IValueBag GetReturnItem() {
      IValueBag newResultSetInput = returnItem;
      return newResultSetInput;
    }

    /// <summary>
    /// Gets the "sets" parameters for the procedure.
    /// </summary>
    /// <returns>The item with the "sets" parameters.</returns>
    public IValueBag GetResultItem() {
      IValueBag newResultSetInput = resultItem;
      return newResultSetInput;
    }

    /// <summary>
    /// Gets the database connection string for a given Virtual Table.
    /// </summary>
    /// <param name="virtualTable">The Virtual Table to retrieve the connection string for.</param>
    /// <returns>The connection string for the Virtual Table or null if none is found.</returns>
    public string ResolveTarget(string virtualTable) {
      string returnValue;
      if (virtualTable == null) {
        returnValue = null;
      } else {
        returnValue = Helpers.GetConnectionString(core, virtualTable);
      }
      return returnValue;
    }

    /// <summary>
    /// Returns the ResultSet generated.
    /// </summary>
    public void Flush() {
      try {
        ElementInfo columns = this.resultItem.GetElement();

        if (core.ResponseOptions.SortColumns) {
          ElementInfo sorted = ElementInfo.Sort(columns, true);
          columns = sorted;
        }
        
        binder.ProcessItem(core, columns);
      } finally {
        ResetItem("*");
      }
    }

    /// <summary>
    /// Returns the ResultSet generated including the title and description.
    /// </summary>
    /// <param name="title">The title of the ResultSet.</param>
    /// <param name="description">The description of the ResultSet.</param>
    public void SetTitle(string title, string description) {
      resultItem.SetValue("rss:title", title);
      resultItem.SetValue("rss:description", description);
      this.Flush();
    }

    /// <summary>
    /// Sets the specified value for a column in the ResultSet being created.
    /// </summary>
    /// <param name="columnName">The column to set the given value for.</param>
    /// <param name="columnValue">The value to set in the given column.</param>
    public void SetProperty(string columnName, string columnValue) {
      resultItem.SetValue(columnName, columnValue);
    }

    /// <summary>
    /// Sets the specified value for a column in the ResultSet being created.
    /// </summary>
    /// <param name="columnName">The column to set the given value for.</param>
    /// <param name="columnValue">The value to set in the given column.</param>
    /// <param name="occurrence">The zero-based occurrence value for the column.</param>
    public void SetPropertyInt(string columnName, string columnValue, int occurrence) {
      resultItem.SetValueAt(columnName, columnValue, occurrence);
    }

    /// <summary>
    /// Gets the value of a variable by context/name.
    /// </summary>
    /// <param name="name">The context qualified name of the variable.</param>
    /// <returns>The value of the variable.</returns>
    public object GetVariableValue(string name) {
      object value = core.CreateService(name);
      return value;
    }

    /// <summary>
    /// Gets the value of a variable by name and database.
    /// </summary>
    /// <param name="name">The context qualified name of the variable.</param>
    /// <returns>The value of the variable.</returns>
    public object GetOption(string name) {
      object value = core.GetObject(name);
      return value;
    }

    /// <summary>
    /// Sets the value of a variable by name and database.
    /// </summary>
    /// <param name="name">The qualified name of the variable.</param>
    /// <param name="value">The value of the variable.</param>
    public void SetVariable(string name, object value) {
      core.SetObject(name, value);
    }

    /// <summary>
    /// Executes the query path of an operation.
    /// </summary>
    /// <param name="operation">The operation to select from.</param>
    /// <param name="newResultSetInput">The item containing the ResultSet to run the query against.</param>
    /// <returns>The ResultSet of the query.</returns>
    public IValueBag[] QueryItems(INamedNode operation, IValueBag newResultSetInput) {
      RemoteCall node = new RemoteCall(core, ((string)core.ContextStack.Peek()), operation);
      IValueBag[] resultSetItems = ExecuteQuery(node, newResultSetInput, null);
      return resultSetItems;
    }

    /// <summary>
    /// Executes the query path of an operation.
    /// </summary>
    /// <param name="operation">The operation to select from.</param>
    /// <param name="newResultSetInput">The item containing the ResultSet to run the query against.</param>
    /// <param name="updatedResultSetInput">The item to update with the ResultSet.</param>
    /// <returns>The ResultSet of the query.</returns>
    public IValueBag[] QueryItemsWithInput(INamedNode operation, IValueBag newResultSetInput, IValueBag updatedResultSetInput) {
      RemoteCall node = new RemoteCall(core, ((string)core.ContextStack.Peek()), operation);
      IValueBag[] resultSetItems = ExecuteQuery(node, newResultSetInput, updatedResultSetInput);
      return resultSetItems;
    }

    /// <summary>
    /// Executes a node with the specified input.
    /// </summary>
    /// <param name="node">The operation to execute</param>
    /// <param name="newResultSetInput">The inputs to use for the operation.</param>
    /// <param name="updatedResultSetInput">The ResultSet of updated columns to create.</param>
    /// <returns>The ResultSet of updated columns.</returns>
    private IValueBag[] ExecuteQuery(RemoteCall node, IValueBag newResultSetInput, IValueBag updatedResultSetInput) {
      IValueBag[] resultSetItems = new IValueBag[0];
      node.Mode = RemoteCall.QueryMode;

      try {
        if (newResultSetInput != null) {
          node.HasInput = true;
          core.PushOutput(((CacheRowWriter)newResultSetInput).GetElement());
        } else node.HasInput = false;

        if (updatedResultSetInput == null) {
          node.Execute(core);
        } else {
          node.Execute(core, ((CacheRowWriter)updatedResultSetInput).GetElement());
        }
        NodeList resultSet = node.GetResults();

        if (resultSet != null && resultSet.Size() > 1) {
          if (updatedResultSetInput == null) returnItem.Merge(new CacheRowWriter((ElementInfo)resultSet.ValueAt(0)));

          resultSetItems = new IValueBag[resultSet.Size() - 1];

          for (int resultSetIndex = 1; resultSetIndex < resultSet.Size(); resultSetIndex++) {
            resultSetItems[resultSetIndex - 1] = new CacheRowWriter((ElementInfo)resultSet.ItemAt(resultSetIndex));
          }
        }
      } finally {
        if (newResultSetInput != null) core.PopOutput();
      }

      IValueBag[] returnSet = resultSetItems;
      return returnSet;
    }

    /// <summary>
    /// Executes a procedure path with a callback and ResultSet parameters asynchronously.
    /// </summary>
    /// <param name="operation">The operation path.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <returns>The async handle.</returns>
    public IRowCollection CreateRowSource(INamedNode operation, IValueBag newResultSetInput) {
      IRowCollection async = new RowSource(this, operation, newResultSetInput);
      return async;
    }

    /// <summary>
    /// Executes a procedure with a callback and ResultSet parameters asynchronously.
    /// </summary>
    /// <param name="operationName">The name of the operation.</param>
    /// <param name="newResultSetInput">The Item containing the ResultSet.</param>
    /// <returns>The async handle.</returns>
    public IRowCollection CreateRowSource(string operationName, IValueBag newResultSetInput) {
      IRowCollection async = new RowSource(this, operationName, newResultSetInput);
      return async;
    }

    #endregion
  }
}
