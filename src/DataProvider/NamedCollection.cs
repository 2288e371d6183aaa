using System;
namespace DataProvider {
  internal abstract class NamedCollection<T> {
    protected internal NamedCollection(T[] values) : base() {
      Items = new ExpressionList<T>();
      foreach (T item in values) {
        Items.Add(item);
      }
    }

    protected internal NamedCollection() : this(new T[0]) { }

    public int GetCount() { return Count(); }

    /// <summary>
    /// Gets the number of elements contained in the collection.
    /// </summary>
    public int Count() {
      return Items.GetCount();
    }

    /// <summary>
    /// Sorts the collection using Compare.
    /// </summary>
    public void Sort() { Items.Sort(new Comparison<T>(Compare)); ClearIndex(); }

    /// <summary>
    /// Keeps only the elements whose name matches the search expression.
    /// </summary>
    /// <param name="searchType">a type of search. Can be one of Exact, StartsWith, EndsWith, Contains</param>
    /// <param name="params_">the search expression</param>
    public void Filter(int searchType, String params_) {
      params_ = params_.ToLower();
      ExpressionList<T> list = new ExpressionList<T>();
      foreach (T value in Items) {
        String test = GetName(value);
        if (test == null) {
          continue;
        }

        test = ValueHelper.ToLower(test);
        bool result = true;
        switch (searchType) {
          case SearchCriteriaExact:
            result = StringHelper.AreEqual(test, params_);
            break;
          case SearchCriteriaContains:
            result = test.Contains(params_);
            break;
          case SearchCriteriaStartsWith:
            result = test.StartsWith(params_);
            break;
          case SearchCriteriaEndsWith:
            result = test.EndsWith(params_);
            break;
        }

        if (result) {
          list.Add(value);
        }
      }

      Items = list;
      ClearIndex();
    }

    /// <summary>
    /// Concatenates the supplied collection to this collection.
    /// </summary>
    /// <param name="value">collection to concatenate to this collection.</param>
    public void AppendCollection(NamedCollection<T> value) { this.AppendFrom(value, null); }

    public void AppendFrom(NamedCollection<T> value, String key) {
      if (key != null) {
        if (value.ContainsName(key)) {
          this.Items.Add(value.GetByName(key));
          lookup = null;
        }
      }
      else {
        Items.AddRange(value.Items);
        lookup = null;
      }
    }

    public void Add(T value) { Items.Add(value); ClearIndex(); }

    public virtual String GetExtraInfo3(int index, String name) {
      throw new ProviderException("ColumnCollection", "Not Implemented.");
    }

    public virtual String GetExtraInfo2(String field, String name) {
      throw new ProviderException("ColumnCollection", "Not Implemented.");
    }

    /// <summary>
    /// Returns a list of extended properties for this element
    /// </summary>
    public virtual String[] ListExtraInfo(int index, String name) {
      throw new ProviderException("ColumnCollection", "Not Implemented.");
    }

    public virtual String[] ListExtraInfo(String field) {
      throw new ProviderException("ColumnCollection", "Not Implemented.");
    }

    /// <summary> Checks whether or not the collection contains the specified key</summary>
    /// <param name="key">The String representation of the key
    /// </param>
    /// <returns> true if the key is contained in the collection, false otherwise
    /// </returns>
    public bool ContainsName(String key) {
      try {
        CheckLookup();
        String mKey = key == null ? "" : key.ToUpper();
        return lookup.ContainsKey(mKey);
      }
      catch (Exception) {
        return false;
      }
    }
    
    /// <summary>Resets the lookup cache index. Call this every time the collection is modified.</summary>
    public void ClearIndex() { lookup = null; }

    /// <summary> Checks whether or not the collection is empty</summary>
    /// <returns> true if the collection is empty, false otherwise
    /// </returns>
    public bool IsEmpty() { return Items == null || Items.GetCount() <= 0; }

    /// <summary> Gets the item identified by the supplied index. </summary>
    /// <param name="ordinal">The ordinal index of the object to retrieve
    /// </param>
    /// <returns> The object identified by the supplied ordinal.
    /// </returns>
    public T GetAt(int ordinal) {
      if (ordinal > -1 && ordinal < Items.GetCount()) {
        return Items.GetItem(ordinal);
      }
      else {
        throw new ProviderException("Collection", "The index '" + ordinal + "' is out of range.");
      }
    }

    internal ExpressionList<T> GetItems() { return Items; }

    /// <summary>
    /// Gets the item identified by the supplied key.
    /// </summary>
    /// <param name="key">The String representation of the identifying key</param>
    /// <returns> The object identified by the supplied key.</returns>
    protected internal T GetByName(String key) {
      CheckLookup();
      String mKey = key == null ? "" : key.ToUpper();
      if (lookup.ContainsKey(mKey)) {
        int index = lookup.Get(mKey);
        return Items.GetItem(index);
      }
      else {
        throw new ProviderException("Collection", "The key '" + key + "' can't be found in the collection");
      }
    }

    void CheckLookup() {
      if (lookup != null)
        return ;
      lookup = new TypedHashtable<String, int>();
      int index = -1;
      foreach (T item in this.Items) {
        
        index++;
        String key = GetName(item);
        if (ValueHelper.IsEmpty(key)) {
          continue;
        }

        String mKey = key.ToUpper();
        lookup.Put(mKey, index);
      }
    }

    /// <summary>
    /// Compares the two supplied elements.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public abstract int Compare(T x, T y);

    protected internal abstract String GetName(T item);

    const int SearchCriteriaExact = 1;
    const int SearchCriteriaStartsWith = 2;
    const int SearchCriteriaEndsWith = 3;
    const int SearchCriteriaContains = 4;

    protected internal ExpressionList<T> Items;
    private TypedHashtable<String, int> lookup;
  }
}
