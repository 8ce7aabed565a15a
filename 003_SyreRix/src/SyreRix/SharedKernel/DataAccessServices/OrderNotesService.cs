using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.DataAccessServices
{
    /// <summary>
    /// Reads the notes of a stop through its "GetStopNotes" link.
    /// </summary>
    public class OrderNotesService
    {
        public static async Task<NotesResponse> FetchNotes(SitemapLink link)
        {
            return await DependencyService.Get<BradeTixHttpClientFactory>()
                .GetHttpClient()
                .QueryAsync<NotesResponse>(link);
        }
    }
}
