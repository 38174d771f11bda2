// Stand-in of the host's API (RevitAPI): element checkout in a workshared document. The document
// records which user owns each checked-out element; a user is the application's Username, and a
// test stands in for a colleague by checking elements out under another name.
using System.Collections.Generic;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string Username { get; set; } = "User";
    }
}

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public partial class Document
    {
        private readonly Dictionary<long, string> checkoutOwners = new Dictionary<long, string>();

        internal Dictionary<long, string> CheckoutOwners { get { return checkoutOwners; } }
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            string owner;
            if (!document.IsWorkshared || !document.CheckoutOwners.TryGetValue(elementId.Value, out owner)) return CheckoutStatus.NotOwned;
            return owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }

        /// <summary>Checks the elements out to the current user; returns those now owned by the user.</summary>
        public static ISet<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            if (!document.IsWorkshared) throw new Exceptions.ArgumentException("The document is not workshared.");
            if (document.IsModifiable) throw new Exceptions.InvalidOperationException("Elements cannot be checked out inside a transaction.");
            var owned = new HashSet<ElementId>();
            foreach (var id in elementsToCheckout)
            {
                if (GetCheckoutStatus(document, id) == CheckoutStatus.OwnedByOtherUser) continue;
                document.CheckoutOwners[id.Value] = document.Application.Username;
                owned.Add(id);
            }
            return owned;
        }
    }
}
