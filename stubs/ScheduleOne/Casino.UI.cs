// Stand-in for the game's Il2CppScheduleOne.Casino.UI (and the table's game controller): the bet panel
// with its slider. Moving the slider sets the local player's bet; the panel shows the bet and enables
// its ready button while the bet is above zero.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Casino;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Casino
{
    public class CasinoGameController : MonoBehaviour
    {
        public float LocalPlayerBet;

        public void SetLocalPlayerBet(float bet) => LocalPlayerBet = bet;
    }
}

namespace Il2CppScheduleOne.Casino.UI
{
    public class CasinoGameBetPanel : MonoBehaviour
    {
        public Slider _betSlider;
        public CasinoGameController _gameController;
        public float DisplayedBet;
        public bool ReadyButtonInteractable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            gameObject.SetActive(true);
            if (_betSlider != null && _gameController != null) _betSlider.value = _gameController.LocalPlayerBet;
            RefreshDisplayedBet();
            RefreshReadyButton();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BetSliderChanged(float newValue)
        {
            if (_gameController != null) _gameController.SetLocalPlayerBet(newValue);
            RefreshDisplayedBet();
            RefreshReadyButton();
        }

        public void RefreshDisplayedBet() => DisplayedBet = _gameController != null ? _gameController.LocalPlayerBet : 0f;

        public void RefreshReadyButton() => ReadyButtonInteractable = _gameController != null && _gameController.LocalPlayerBet > 0f;
    }
}
