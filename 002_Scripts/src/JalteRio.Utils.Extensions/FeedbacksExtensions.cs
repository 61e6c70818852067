using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;

namespace JalteRio.Utils.Extensions
{
    public static class FeedbacksExtensions
    {
        /// <summary>Plays the feedbacks and completes once the player has stopped playing.</summary>
        public static UniTask PlayFeedbacksUniTask(this MMF_Player player, PlayerLoopTiming timing = PlayerLoopTiming.Update)
        {
            player.PlayFeedbacks();
            return UniTask.WaitWhile(player, static target => target && target.IsPlaying, timing);
        }

        /// <summary>Resumes paused feedbacks and completes once the player has stopped playing.</summary>
        public static UniTask ResumeFeedbacksUniTask(this MMF_Player player, PlayerLoopTiming timing = PlayerLoopTiming.Update)
        {
            player.ResumeFeedbacks();
            return UniTask.WaitWhile(player, static target => target && target.IsPlaying, timing);
        }

        /// <summary>Restarts the feedbacks from the beginning, even while they play.</summary>
        public static void StopAndPlayFeedbacks(this MMF_Player player)
        {
            player.StopFeedbacks();
            player.PlayFeedbacks();
        }
    }
}
