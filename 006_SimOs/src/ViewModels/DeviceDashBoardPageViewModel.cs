using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;


namespace SimOs.ViewModels
{
    public partial class DeviceDashBoardPageViewModel: ViewModelBase
    {
        [ObservableProperty]
        private Models.Game _selectedGame;
        [ObservableProperty]
        private ObservableCollection<Models.Game> _favoriteGames;

        public DeviceDashBoardPageViewModel() {
            // Each game holds an absolute file path, so the images only resolve where that path
            // exists.
            FavoriteGames = new ObservableCollection<Models.Game>
            {
                new Models.Game("Assetto Corsa",@"C:\Users\evrevio\source\repos\SIMOs\SimOS\Assets\ACC.jpg"),
                new Models.Game("iRacing",@"C:\Users\evrevio\source\repos\SIMOs\SimOS\Assets\Iracing.png"),
                new Models.Game("Automobilista",@"C:\Users\evrevio\source\repos\SIMOs\SimOS\Assets\Automobilista.jpg")
                
                };
            // Indexing the first entry assumes the list is non-empty, which holds here because it
            // is filled just above.
            SelectedGame = FavoriteGames[0];
            
        }
    }

}
