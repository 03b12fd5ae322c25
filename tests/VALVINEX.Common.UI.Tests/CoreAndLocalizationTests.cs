/*
 * Checks the property-change plumbing of ViewModelBase and the lookup of localized texts. Item
 * raises changes both from a property expression and from a plain name, and the Raise extension is
 * tested on a bare handler. Translations come from resources through static calls and markup
 * extensions that are used without a service provider.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TranslationByMarkupExtension;
using VALVINEX.Common.UI.Core;
using Xunit;

namespace VALVINEX.Common.UI.Tests
{
    public class CoreAndLocalizationTests
    {
        private class Item : ViewModelBase
        {
            private string name;

            public string Name
            {
                get { return name; }
                // The expression form takes the property name from the lambda, so a rename in code
                // carries over to the event.
                set { name = value; OnPropertyChanged(() => Name); }
            }

            public void Touch(string propertyName) => OnPropertyChanged(propertyName);
        }

        [Fact]
        public void ViewModelBaseRaisesChangesByExpressionAndByName()
        {
            var item = new Item();
            var raised = new List<string>();
            // Every event must come from the view model itself, as checked on each call.
            item.PropertyChanged += (sender, e) => { Assert.Same(item, sender); raised.Add(e.PropertyName); };

            item.Name = "x";
            item.Touch("IsBusy");

            Assert.Equal(new[] { "Name", "IsBusy" }, raised);
        }

        [Fact]
        public void RaiseTakesTheSenderFromTheExpression()
        {
            var item = new Item();
            object sender = null;
            string name = null;
            PropertyChangedEventHandler handler = (s, e) => { sender = s; name = e.PropertyName; };

            // The sender passed to the handler is the object the property in the expression
            // belongs to, here item.
            handler.Raise(() => item.Name);

            Assert.Same(item, sender);
            Assert.Equal("Name", name);
        }

        [Fact]
        public void TranslationsComeFromTheLocalizationResources()
        {
            Assert.Equal("Send", ResxTranslationProvider.TranslateFromResource("FeedbackSendButton"));
            Assert.Equal("The same value already exists in the CustomAction table.",
                string.Format("SameValueInTableMessage".TranslateFromResource(), "CustomAction"));
            // ProvideValue works with a null service provider, so the extensions can be used
            // directly from code.
            Assert.Equal("Open", new TranslateExtension { CommandId = "OPEN_FILE" }.ProvideValue(null));
            // a key without a text shows as itself
            Assert.Equal("SubMenuNewId", new TranslateExtensionResource("SubMenuNewId").ProvideValue(null));
        }
    }
}
