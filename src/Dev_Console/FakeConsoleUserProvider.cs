/*
 * Simulates a console sign-in for testing. Awake forces the console capability family and
 * registers this component as the PlatformUser provider. SignInAsync waits the configured delay,
 * then returns the configured profile, or a default-constructed PlatformUserInfo when
 * _playerBacksOut is set. Sign-out only raises PlatformUser's signed-out notification.
 */
using System.Threading;
using JalteRio.ChefKnight.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

public class FakeConsoleUserProvider : MonoBehaviour, IPlatformUserProvider
{
    [SerializeField] string _profileId   = "fake-console-user";
    [SerializeField] string _gamertag    = "ChefTester";
    [SerializeField] string _localeCode  = "en";
    [SerializeField] int    _signInDelayMs = 1500;
    [SerializeField] bool _playerBacksOut;
    
    public bool RequiresSignIn => true;
    public PlatformUserInfo CurrentUser => new PlatformUserInfo();

    void Awake()
    {
        PlatformCapabilities.Override(PlatformCapabilities.Family.Console);
        PlatformUser.SetProvider(this);
    }
    
    public async UniTask<PlatformUserInfo> SignInAsync(
        InputDevice device, CancellationToken cancellationToken = default)
    {
        Debug.Log("[Fake] sign-in started from " + device?.displayName);
        // Cancelling the token ends the wait with an OperationCanceledException before any user
        // info is returned.
        await UniTask.Delay(_signInDelayMs, cancellationToken: cancellationToken);
        return _playerBacksOut ? new PlatformUserInfo() : new PlatformUserInfo(_profileId, _gamertag, _localeCode);
    }

    public UniTask SignOutAsync(CancellationToken cancellationToken = default)
    {
        PlatformUser.NotifySignedOut();
        return UniTask.CompletedTask;
    }

    public UniTask ShowAccountPickerAsync(CancellationToken cancellationToken = default) => UniTask.CompletedTask;
}
