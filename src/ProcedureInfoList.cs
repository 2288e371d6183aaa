/*
 * Wraps an array of SpInfo entries in a NamedCollection and reads each entry's catalog, schema,
 * procedure name and extra info, either by position or by name. The procedure name is both the
 * name the base collection sees for each entry and the key entries are ordered by.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  class ProcedureInfoList : NamedCollection<SpInfo> {

    public ProcedureInfoList(SpInfo[] anIndex) : base(anIndex)
    {
    }

    public SpInfo GetProcedure(int i)
    {
      SpInfo result = GetAt(i);
      return result;
    }

    public string GetCatalog(int i)
    {
            string result = GetAt(i).GetCatalogName();
            return result;
    }

    public string GetSchema(int i)
    {
      string result = GetAt(i).GetSchemaName();
      return result;
    }

    public string GetProcedureName2(int i)
    {
      string result = GetAt(i).GetProcedureName();
      return result;
    }

    public override string GetExtraInfo3(int i, string name)
    {
      string result = GetAt(i).GetExtraInfo(name);
      return result;
    }

       public override string GetExtraInfo2(string aName, string name)
    {
            string result = GetByName(aName).GetExtraInfo(name);
          return result;
       }

       public override string[] ListExtraInfo(int i, string name)
    { 
      string[] result = GetAt(i).ListExtraInfoNames();
      return result;
    }

       public override string[] ListExtraInfo(string aName)
    {
            string[] result = GetByName(aName).ListExtraInfoNames();
          return result;
       }

      /// <summary>
      /// When either side is null the pair counts as equal (0); otherwise the order is the
      /// culture-sensitive string CompareTo of the two procedure names.
      /// </summary>
      public override int Compare(SpInfo a, SpInfo b )
      {
          int result;
          if (a != null && b != null )
              result = a.GetProcedureName().CompareTo(b.GetProcedureName());
          else
              result = 0;
          return result;
      }

    /// <summary>
    /// Gives the procedure name as each entry's name to the base collection.
    /// </summary>
    protected internal override string GetName(SpInfo aType)
    {
      string result = aType.GetProcedureName();
      return result;
    }
  }
}
