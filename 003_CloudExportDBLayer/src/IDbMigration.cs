/*
 * Declares a migration contract with one method, Apply, which returns a bool result.
 */
namespace CloudExport.DBLayer
{
    interface IDbMigration
    {
        bool Apply();
    }
}
