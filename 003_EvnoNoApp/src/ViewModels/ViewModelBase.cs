/*
 * Shared base giving view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNo.App.ViewModels;

public abstract class ViewModelBase : ObservableObject;
