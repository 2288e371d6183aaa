// TEMPORARY SHELLS owned by helper "script": replace each with the real class (beside its callers), then delete it here.
namespace DataProvider {
}
namespace CData { class _Shell {} }
