/*
 * Serves the error page with the current activity's id, or the request's trace identifier when
 * there is no activity, and forbids caching it.
 */
using System.Diagnostics;
using CloudExport.App.Models;
using Microsoft.AspNetCore.Mvc;

namespace CloudExport.App.Controllers
{
    public class HomeController : Controller
    {
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
