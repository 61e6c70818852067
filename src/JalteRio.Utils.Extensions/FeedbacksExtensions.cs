/*
 * Wraps MMF_Player playback in UniTask so callers can await a feedback until it finishes, and adds
 * a restart that stops playback before playing again.
 */
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;

namespace JalteRio.Utils.Extensions
{
    public static class FeedbacksExtensions
    {
        // Completes once the player has stopped playing.
        public static UniTask PlayFeedbacksUniTask(this MMF_Player player, PlayerLoopTiming timing = PlayerLoopTiming.Update)
        {
            player.PlayFeedbacks();
            // Polls IsPlaying at the given timing; a destroyed player also ends the wait through
            // Unity's null check.
            return UniTask.WaitWhile(player, static target => target && target.IsPlaying, timing);
        }

        public static UniTask ResumeFeedbacksUniTask(this MMF_Player player, PlayerLoopTiming timing = PlayerLoopTiming.Update)
        {
            player.ResumeFeedbacks();
            return UniTask.WaitWhile(player, static target => target && target.IsPlaying, timing);
        }

        public static void StopAndPlayFeedbacks(this MMF_Player player)
        {
            player.StopFeedbacks();
            player.PlayFeedbacks();
        }
    }
}
