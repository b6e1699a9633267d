/*
 * Replaces the TreeView's single selection with a list of highlighted nodes. OnBeforeSelect
 * cancels every native selection change and routes it to Click. Click toggles the node when Ctrl
 * is held and otherwise makes it the only selected node, then raises AfterMultiSelect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public class TreeViewMS : TreeView
{
    public delegate void AfterMultiSelectDelegate();
    public event AfterMultiSelectDelegate AfterMultiSelect;

    List<TreeNode> snodes_ = new List<TreeNode>();
    public List<TreeNode> SelectedNodes { get { return snodes_; } }

    void select(TreeNode n)
    {
        snodes_.Add(n);
        n.BackColor = SystemColors.Highlight;
        n.ForeColor = SystemColors.HighlightText;
    }

    void clear(TreeNode n)
    {
        // Walks backwards because unselect removes each node from the list being walked.
        for (int i = snodes_.Count - 1; i >= 0; i--)
        {
            unselect(snodes_[i]);
        }
        if (n != null) select(n);
    }

    void unselect(TreeNode n)
    {
        snodes_.Remove(n);
        // Resets to the tree's own colours, so any colours set on the node before are lost.
        n.BackColor = this.BackColor;
        n.ForeColor = this.ForeColor;
    }

    void Click(TreeNode n, bool bControl)
    {
        if (!bControl)
        {
            clear(n);
        }
        else if (!snodes_.Contains(n))
        {
            select(n);
        }
        else
        {
            unselect(n);
        }
        if (AfterMultiSelect != null)
        {
            AfterMultiSelect();
        }
    }

    protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
    {
        base.OnBeforeSelect(e);
        e.Cancel = true;
        SelectedNode = null;
        // Only Ctrl alone toggles; Ctrl with Shift or Alt counts as a plain click.
        Click(e.Node, ModifierKeys == Keys.Control);
    }

}
