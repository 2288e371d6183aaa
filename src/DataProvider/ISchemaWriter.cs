/*
 * Exposes input, result and return items, reads and sets string and integer properties, creates
 * and resets items, resolves targets, and gets or sets variables and options. Named operations are
 * started by name, or by INamedNode, through Invoke and Run overload families. Each longer
 * overload adds, in order, an input item, a consumer, an output item and an extra item. Operations
 * can also be queried for item arrays or opened as an IRowCollection.
 */
namespace DataProvider {
  internal interface ISchemaWriter {
    IValueBag GetInputItem();
    IValueBag GetResultItem();
    IValueBag GetReturnItem();
		int GetInt(string name);
		string GetString(string name);
		string GetStringAt(string name, int index);
		void SetProperty(string name, string value);
		void SetPropertyInt(string name, string value, int index);
		void ResetItem(string name);
		IValueBag CreateItem();
		void Flush();
		void SetTitle(string name, string title);
		string ResolveTarget(string name);
		void Invoke(string name);
    void InvokeWithItem(string name, IValueBag input);
    void InvokeWithOptions(string name, IValueBag input, IValueConsumer consumer);
    void InvokeWithOutput(string name, IValueBag input, IValueConsumer consumer, IValueBag output);
    void InvokeWithTwoOutputs(string name, IValueBag input, IValueConsumer consumer, IValueBag output, IValueBag extra);
		void Run(string name);
    void RunWithItem(string name, IValueBag input);
    void RunWithOptions(string name, IValueBag input, IValueConsumer consumer);
    void RunWithOutput(string name, IValueBag input, IValueConsumer consumer, IValueBag output);
    /// <summary>
    /// Unlike the other Run overloads, the five-argument form is named RunAsync rather than taking
    /// a With name.
    /// </summary>
    void RunAsync(string name, IValueBag input, IValueConsumer consumer, IValueBag output, IValueBag extra);
    IValueBag[] QueryItems(string name, IValueBag input);
    IValueBag[] QueryItemsWithInput(string name, IValueBag input, IValueBag output);
		object GetVariableValue(string name);
    /// <summary>
    /// The INamedNode overloads stop at four arguments and have no two-output form.
    /// </summary>
    void Invoke(INamedNode node);
    void InvokeWithItem(INamedNode node, IValueBag input);
    void InvokeWithOptions(INamedNode node, IValueBag input, IValueConsumer consumer);
    void InvokeWithOutput(INamedNode node, IValueBag input, IValueConsumer consumer, IValueBag output);
    IValueBag[] QueryItems(INamedNode node, IValueBag input);
    IValueBag[] QueryItemsWithInput(INamedNode node, IValueBag input, IValueBag output);
		object GetOption(string name);
		void SetVariable(string name, object value);
    IRowCollection CreateRowSource(INamedNode node, IValueBag input);
    IRowCollection CreateRowSource(string name, IValueBag input);
	}
}
