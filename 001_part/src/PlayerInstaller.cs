/*
 * Binds the assigned PlayerConstruction and NotificationManager instances into the Zenject
 * container for injection.
 */
using Zenject;

public class PlayerInstaller : MonoInstaller
{
	public PlayerConstruction construction;
	public NotificationManager notifications;
	
	public override void InstallBindings()
	{
        Container.BindInstances(construction, notifications);
	}
}
