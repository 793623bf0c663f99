/*
 * Pairs an SQL query text with an optional data context object, which defaults to null.
 */
namespace CloudExport.DBLayer.Models
{
    public class Command
    {
        public string Query { get; set; } = string.Empty;
        public object DataContext { get; set; } = null;
        public Command(string query, object dataContext = null) 
        {
            Query = query;
            DataContext = dataContext;
        }
    }
}
