// Stand-in for the host's dialog API (Maps.Plugins.Interfaces.Services.DialogService / DialogFactoryService): the
// interfaces the plug-ins call, and a dialog service that shows nothing: it answers file prompts with the files the
// host queued (as the user would pick them) and keeps every message and dialog it was asked to show.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum Result
        {
            None,
            Ok,
            Cancel,
            Yes,
            No
        }

        public enum ButtonPreset
        {
            OK,
            Ok = OK,
            OKCancel,
            YesNo
        }

        public enum DialogIcon
        {
            None,
            Info,
            Warning,
            Error,
            Question
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class FilePromptResult
    {
        public FilePromptResult(MessageDialog.Result result, string selectedFilename)
        {
            Result = result;
            SelectedFilename = selectedFilename;
        }

        public MessageDialog.Result Result { get; }
        public string SelectedFilename { get; }
    }

    public interface IDialogService
    {
        FilePromptResult PromptForOpenFile(object owner, string title, string initialDirectory, string filter, string defaultExtension);

        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);

        void ShowCustomDialog(WindowViewModelBase viewModel);
    }

    /// <summary>A dialog service without windows.</summary>
    public class DialogService : IDialogService, DialogFactoryService.IDialogFactoryService
    {
        /// <summary>Files the next open-file prompts answer with; an empty queue answers Cancel.</summary>
        public Queue<string> FilesToOpen { get; } = new Queue<string>();

        /// <summary>The answer to messages that ask (Yes/No, OK/Cancel).</summary>
        public MessageDialog.Result MessageAnswer { get; set; } = MessageDialog.Result.Ok;

        public List<string> Messages { get; } = new List<string>();

        public List<WindowViewModelBase> Dialogs { get; } = new List<WindowViewModelBase>();

        public FilePromptResult PromptForOpenFile(object owner, string title, string initialDirectory, string filter, string defaultExtension)
        {
            return FilesToOpen.Count > 0
                ? new FilePromptResult(MessageDialog.Result.Ok, FilesToOpen.Dequeue())
                : new FilePromptResult(MessageDialog.Result.Cancel, null);
        }

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Messages.Add($"[{icon}] {title}: {message}");
            return buttons == MessageDialog.ButtonPreset.OK ? MessageDialog.Result.Ok : MessageAnswer;
        }

        public void ShowCustomDialog(WindowViewModelBase viewModel)
        {
            Dialogs.Add(viewModel);
        }
    }
}
