/*
 * Builds the add-in's own toolbar at the top of the VBA editor and adds buttons to the editor's
 * "Code Window" context menu, all from the tag/caption table _guiButtons. SetupGuiInternal can run
 * more than once. Each run first empties CommandBarButtonList, deletes the old bar, and removes
 * any leftover buttons that carry the same tag, so a rerun leaves one button per tag. Every button
 * it creates is wired to _barBtn_ClickEvent and kept in CommandBarButtonList, which
 * OnDisconnection walks to delete them.
 */
using System;
using NetOffice.OfficeApi;
using ZallaFen;

namespace WellaVio
{
    public partial class Setting
    {
        // Tag and default caption of every button _barBtn_ClickEvent handles
        private static readonly string[,] _guiButtons =
        {
            { "VBE_BarButton_BelmeTo_Chat", "Chat" },
            { "VBE_BarButton_Explain_Code", "Explain code" },
            { "VBE_BarButton_Complete_Code", "Complete code" },
            { "VBE_BarButton_Optimize_Code", "Optimize code" },
            { "VBE_BarButton_AddComments", "Add comments" },
            { "VBE_BarButton_Custom_Prompt", "Custom prompt" },
            { "VBE_BarButton_Open_CodeWindow", "Code window" },
            { "VBE_BarButton_VBAModule_Inspector", "Module inspector" },
            { "VBE_BarButton_Import_VBA_Classes", "Import VBA classes" },
            { "VBE_BarButton_BelmeTo_Settings", "Settings" },
            { "VBE_ContextMenu_BarButton_Explain_Code", "Explain code" },
            { "VBE_ContextMenu_BarButton_Complete_Code", "Complete code" },
            { "VBE_ContextMenu_BarButton_Optimize_Code", "Optimize code" },
            { "VBE_ContextMenu_BarButton_AddComments", "Add comments" },
            { "VBE_ContextMenu_BarButton_Custom_Prompt", "Custom prompt" },
        };

        private void SetupGuiInternal()
        {
            LogEvent("Setup VBE GUI", false);

            // CheckVBEGui calls this again: first remove what an earlier call left
            CommandBarButtonList.Clear();
            if (NetOfficeHelpers.BarExists(this, AddInBarName))
                NetOfficeHelpers.DeleteBar(this, AddInBarName);

            // Arguments are name, position, menu-bar flag and temporary flag, so this is a plain
            // toolbar that Office does not keep after the session.
            CommandBar bar = ExcelApplication.VBE.CommandBars.Add(AddInBarName, MsoBarPosition.msoBarTop, false, true);
            bar.Visible = true;
            // The editor's built-in code-window context menu. It is not recreated here, so the
            // buttons added to it stay until they are deleted one by one.
            CommandBar barContext = ExcelApplication.VBE.CommandBars["Code Window"];

            for (int i = 0; i < _guiButtons.GetLength(0); i++)
            {
                string sTag = _guiButtons[i, 0];
                // Tags that start with VBE_ContextMenu_ go to the context menu and the rest go to
                // the new bar. If the target bar cannot be had, the row is skipped.
                CommandBar barTarget = sTag.StartsWith("VBE_ContextMenu_") ? barContext : bar;
                if (barTarget == null)
                    continue;

                CommandBarControl ctlOld;
                // The loop runs until FindControl finds nothing, so buttons with this tag are
                // removed even when an earlier run left several.
                while ((ctlOld = barTarget.FindControl(MsoControlType.msoControlButton, Type.Missing, sTag)) != null)
                    ctlOld.Delete();

                CommandBarButton btn = (CommandBarButton)barTarget.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                btn.Tag = sTag;
                btn.Caption = Translate(sTag, _guiButtons[i, 1]);
                btn.Style = MsoButtonStyle.msoButtonCaption;
                // Only the first context-menu row starts a group, which puts a separator above the
                // add-in's entries in the context menu.
                btn.BeginGroup = (sTag == "VBE_ContextMenu_BarButton_Explain_Code");
                btn.ClickEvent += _barBtn_ClickEvent;
                // Kept so OnDisconnection can delete the context-menu buttons, which do not go
                // away when the bar is deleted.
                CommandBarButtonList.Add(btn);
            }
        }
    }
}
