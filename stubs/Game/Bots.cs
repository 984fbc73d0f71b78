// Stand-in for the game's player bots: the AI component on a bot's agent and the two bot actions the plugins drive
// (deploying a sentry at a pose, gathering a placed one back).
using UnityEngine;

namespace Player
{
    public class PlayerAIBot : MonoBehaviour
    {
        public PlayerAIBot(IntPtr pointer) : base(pointer) { }
        public PlayerAgent Agent { get; set; } = null!;
        public PlayerBackpack Backpack { get; set; } = null!;
    }

    public class PlayerBotActionDeploySentryGun
    {
        public class Descriptor
        {
            public Descriptor(PlayerAIBot bot) => Bot = bot;
            public PlayerAIBot Bot { get; }
            public Pose InstallationPose { get; set; }
        }

        private readonly Descriptor _desc;
        public PlayerBotActionDeploySentryGun(Descriptor desc) => _desc = desc;
        public BackpackItem? m_backpackItem { get; set; }

        /// <summary>Places the bot's carried sentry at the descriptor's pose.</summary>
        public void PlaceSentryGunOnGround()
        {
            if (m_backpackItem?.Instance is not SentryGunFirstPerson) throw new InvalidOperationException("The bot carries no sentry.");
            SentryGunInstance.Spawn(_desc.InstallationPose.position, _desc.InstallationPose.rotation, _desc.Bot.Backpack);
        }
    }

    public class PlayerBotActionGatherDeployables
    {
        public class Descriptor
        {
            public Descriptor(PlayerAIBot bot) => Bot = bot;
            public PlayerAIBot Bot { get; }
        }

        private readonly Descriptor _desc;
        public PlayerBotActionGatherDeployables(Descriptor desc) => _desc = desc;
        public SentryGunInstance? m_targetItem { get; set; }

        public void PickUpItem() => m_targetItem?.PickUp(_desc.Bot.Agent);
    }
}
