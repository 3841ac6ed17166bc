/*
 * Types that mirror JSON payloads for signatures and banner campaigns. A UserBanner holds one
 * selected campaign, wrapped as SelectedCampaign and then Data, plus a list of other options as
 * OtherOptions and then Datum. Both paths end in the same Attributes record. DataMember names fix
 * the JSON keys, so renaming a property does not change the wire format.
 */
using System;
using System.Collections.Generic;

namespace Talveno.Controller.Object {
    /// <summary>
    /// This type has no DataContract attribute, so any field-based serializer maps it by field
    /// name. Both timestamps stay strings, and nothing here parses them as dates.
    /// </summary>
    [Serializable]
    class Signature {
        public string html;
        public string sync_method;
        public string updated_at;
        public string updated_at_formatted;
    }
    /// <summary>
    /// Shared by Data and Datum, so a change here affects both the selected campaign and every
    /// other option.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class Attributes
    {

        [System.Runtime.Serialization.DataMemberAttribute(Name = "alt_text")]
        public string alt_text { get; set; }

        /// <summary>
        /// These members are declared as object, so the code fixes no type for them. Callers must
        /// check the runtime value before using it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "end_date")]
        public object end_date { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "href")]
        public string href { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "name")]
        public string name { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "start_date")]
        public object start_date { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "clickthrough")]
        public string clickthrough { get; set; }

        /// <summary>
        /// Image sizes are strings and need parsing before any numeric use.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "image_height")]
        public string image_height { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "image_width")]
        public string image_width { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "image")]
        public string image { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "raw_image")]
        public string raw_image { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "scheduled")]
        public object scheduled { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "decision_type")]
        public string decision_type { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "recipient_match")]
        public object recipient_match { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "matched_recipient_list_name")]
        public object matched_recipient_list_name { get; set; }
    }

    /// <summary>
    /// Data has the same members as Datum; this one wraps the single selected campaign.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class Data
    {

        [System.Runtime.Serialization.DataMemberAttribute(Name = "id")]
        public string id { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "type")]
        public string type { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "attributes")]
        public Attributes attributes { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SelectedCampaign
    {

        [System.Runtime.Serialization.DataMemberAttribute(Name = "data")]
        public Data data { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class Datum
    {

        [System.Runtime.Serialization.DataMemberAttribute(Name = "id")]
        public string id { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "type")]
        public string type { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "attributes")]
        public Attributes attributes { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class OtherOptions
    {

        /// <summary>
        /// A reply without this key leaves data null rather than empty, because missing members
        /// keep their default.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "data")]
        public IList<Datum> data { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class UserBanner
    {

        [System.Runtime.Serialization.DataMemberAttribute(Name = "banner_selection_enabled")]
        public bool banner_selection_enabled { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "selected_campaign")]
        public SelectedCampaign selected_campaign { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "other_options")]
        public OtherOptions other_options { get; set; }

    
    }
}
