// TEMPORARY SHELLS owned by helper "script": replace each with the real class (beside its callers), then delete it here.
namespace DataProvider {
}
namespace CData { class _Shell {} }
namespace EvdeFen.Sql.Util { class _Shell {} }
namespace EvdeFen.Sql.WSDL { class _Shell {} }
namespace EvdeFen.Sql.Xml { class _Shell {} }
