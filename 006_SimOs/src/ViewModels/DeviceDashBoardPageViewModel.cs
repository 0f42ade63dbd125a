/*
 * Keeps the dashboard's favorite games and the selected game, seeding three games on construction
 * and selecting the first. Both are observable properties, so the view is told when either
 * changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;


namespace SimOs.ViewModels
{
    public partial class DeviceDashBoardPageViewModel: ViewModelBase
    {
        /// <summary>
        /// The toolkit generates a public SelectedGame property from this field, which raises
        /// change notification when set.
        /// </summary>
        [ObservableProperty]
        private Models.Game _selectedGame;
        [ObservableProperty]
        private ObservableCollection<Models.Game> _favoriteGames;

        public DeviceDashBoardPageViewModel() {
            // Each game names its image by a pack URI into the app's Assets.
            FavoriteGames = new ObservableCollection<Models.Game>
            {
                new Models.Game("Assetto Corsa","pack://application:,,,/Assets/ACC.jpg"),
                new Models.Game("iRacing","pack://application:,,,/Assets/Iracing.png"),
                new Models.Game("Automobilista","pack://application:,,,/Assets/Automobilista.jpg")
                
                };
            // Indexing needs the collection filled just above, or this line would throw.
            SelectedGame = FavoriteGames[0];
            
        }
    }

}
