/*
 * Base for a named source of build messages, carrying its display text, a bracketed detail, a
 * category and an icon. Subclasses supply the messages, a project info object and what happens
 * when a message is activated. LogSource can point to another source, and the selector shows that
 * source's log when this one is chosen.
 */
using System;
using MeldeTia;
using Dravidor;
using MeldeTia.Tools;
using System.ComponentModel;

namespace ZalmeZa.Building
{
    public abstract class PresentableBuildMessagesSource
    {
        PresentableBuildMessagesSource _LogSource;

        public PresentableBuildMessagesSource LogSource
        {
            get { return _LogSource; }
            set { _LogSource = value; }
        }

        string _LogViewName;

        public string LogViewName
        {
            get { return _LogViewName; }
            set { _LogViewName = value; }
        }

        readonly string _DetailText;

        public string DetailText
        {
            get { return _DetailText; }
        }
        readonly string _Name;
        public readonly String Category;
        readonly ErrorSourceIcon _Icon;

        /// <summary>
        /// LogViewName starts equal to the name but can be reassigned, while Text stays fixed. A
        /// detail "x64" becomes " (x64)". A null or empty detail is stored unchanged.
        /// </summary>
        public PresentableBuildMessagesSource(SourceLabel name, string shortDesc, ErrorSourceIcon icon)
        {
            _Name = LogViewName = name.Text;
            if (!string.IsNullOrEmpty(name.Detail))
                _DetailText = " (" + name.Detail + ")";
            else
                _DetailText = name.Detail;
            Category = shortDesc;
            _Icon = icon;
        }


        public string Text
        {
            get { return _Name; }
        }

        public ErrorSourceIcon Icon
        {
            get { return _Icon; }
        }

        public override string ToString()
        {
            return Text;
        }

        public abstract IMessageSource GetMessages();
        public abstract IProjectInfo BuildMenu();
        public abstract void Activate(IAttachableMessage message);
    }
}
