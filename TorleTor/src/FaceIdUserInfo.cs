/*
 * Holds one user record and converts it to and from the device's key="value" text. Parse reads
 * each token through FaceIdUtilities into an instance, and ToString writes the same keys back in
 * the form SetEmployee sends. An empty calid and -1 stand for each other in both directions,
 * authority maps between four prvg_ names and the enum, and check_type and opendoor_type are card,
 * face and photo flags joined with '&'.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TorleTor;

public class FaceIdUserInfo
{
    private long _id;
    private string _name;
    private string _cardNumber;
    private int _calculateID;
    private FaceIdAuthority _authority;
    private FaceIdCheckmethodType _checkmethodType;
    private FaceIdCheckmethodType _openDoorType;
    /// <summary>
    /// Starts empty so Parse can append templates directly; each entry is one face_data value.
    /// </summary>
    private List<string> _faceData = new List<string>();

    public long Id
    {
        get { return _id; }
        set { _id = value; }
    }

    public string UserName
    {
        get { return _name; }
        set { _name = value; }
    }

    public string CardNumber
    {
        get { return _cardNumber; }
        set { _cardNumber = value; }
    }

    /// <summary>
    /// Holds -1 when the device sent an empty calid, and ToString writes -1 back as calid="".
    /// </summary>
    public int CalculateID
    {
        get { return _calculateID; }
        set { _calculateID = value; }
    }

    public FaceIdAuthority Authority
    {
        get { return _authority; }
        set { _authority = value; }
    }

    public FaceIdCheckmethodType CheckmethodType
    {
        get { return _checkmethodType; }
        set { _checkmethodType = value; }
    }

    public FaceIdCheckmethodType OpenDoorType
    {
        get { return _openDoorType; }
        set { _openDoorType = value; }
    }

    public List<string> FaceData
    {
        get
        {
            return _faceData;
        }
        set
        {
            _faceData = value;
        }
    }

    /// <summary>
    ///  id="100" name="..." calid="1" card_num="" authority="0x0" check_type="card&face&photo" opendoor_type="card&face&photo" 
    ///  face_data="[base64string]"
    /// </summary>
    public static FaceIdUserInfo Parse(string data)
    {
        // Exceptions from the conversions inside propagate to the caller; TryParse is the variant
        // that catches them.
        return Parse(data, new FaceIdUserInfo());
    }

    /// <summary>
    /// Reads the tokens into result, which the caller creates (a FaceIdUserInfo or a subclass).
    /// </summary>
    protected static T Parse<T>(string data, T result) where T : FaceIdUserInfo
    {

        // Convert.ToInt64 throws FormatException on non-numeric text, which TryParse turns into
        // false.
        result.Id = Convert.ToInt64(FaceIdUtilities.ExtractTokenData(data, "id"));
        result.UserName = FaceIdUtilities.ExtractTokenData(data, "name");
        result.CardNumber = FaceIdUtilities.ExtractTokenData(data, "card_num");

        string value = FaceIdUtilities.ExtractTokenData(data, "calid");
        if (string.IsNullOrEmpty(value))
            result.CalculateID = -1;
        else
            result.CalculateID = Convert.ToInt32(value);

        value = FaceIdUtilities.ExtractTokenData(data, "authority");
        // An unknown authority token leaves Authority at its default value.
        if (value == "prvg_none")
            result.Authority = FaceIdAuthority.NoAuthority;
        else if (value == "prvg_user")
            result.Authority = FaceIdAuthority.CommonUser;
        else if (value == "prvg_admin")
            result.Authority = FaceIdAuthority.CommonAdministrator;
        else if (value == "prvg_adv_admin")
            result.Authority = FaceIdAuthority.SeniorAdministrator;

        // Reset to None before the flags are ORed in, so an instance passed in keeps no earlier
        // flags. Example: check_type="card&face" gives Card | Face. The test is a substring
        // search, so the order of the words does not matter.
        result.CheckmethodType = FaceIdCheckmethodType.None;
        value = FaceIdUtilities.ExtractTokenData(data, "check_type");
        if (value.IndexOf("card") >= 0)
            result.CheckmethodType |= FaceIdCheckmethodType.Card;
        if (value.IndexOf("face") >= 0)
            result.CheckmethodType |= FaceIdCheckmethodType.Face;
        if (value.IndexOf("photo") >= 0)
            result.CheckmethodType |= FaceIdCheckmethodType.Photo;

        result.OpenDoorType = FaceIdCheckmethodType.None;
        value = FaceIdUtilities.ExtractTokenData(data, "opendoor_type");
        if (value.IndexOf("card") >= 0)
            result.OpenDoorType |= FaceIdCheckmethodType.Card;
        if (value.IndexOf("face") >= 0)
            result.OpenDoorType |= FaceIdCheckmethodType.Face;
        if (value.IndexOf("photo") >= 0)
            result.OpenDoorType |= FaceIdCheckmethodType.Photo;

        // Each search starts one character past the previous match, whose position comes back
        // through startIndex. Example: two face_data tokens give two entries; an empty
        // face_data="" ends the loop even if more tokens follow it.
        int startIndex = 0;
        while (true)
        {
            value = FaceIdUtilities.ExtractNextTokenData(data, "face_data", startIndex + 1, out startIndex);
            if (string.IsNullOrEmpty(value))
                break;

            result.FaceData.Add(value);
        }

        return result;
    }

    public static bool TryParse(string data, out FaceIdUserInfo result)
    {
        // TryParse returns null and false on any exception from Parse, and the instance created
        // here is always replaced.
        result = new FaceIdUserInfo();
        try
        {
            result = FaceIdUserInfo.Parse(data);
        }
        catch (Exception)
        {
            result = null;
            return false;
        }
        return true;
    }

    public override string ToString()
    {
        // Keys are written in the order id, name, calid, card_num, authority, check_type and
        // opendoor_type, each followed by a space.
        StringBuilder s = new StringBuilder();
        s.Append("id=\"" + this.Id + "\" ");
        s.Append("name=\"" + this.UserName + "\" ");
        s.Append("calid=\"" + (this.CalculateID == -1 ? string.Empty : this.CalculateID.ToString()) + "\" ");
        s.Append("card_num=\"" + this.CardNumber + "\" ");
        // The authority name is picked by the enum's integer value, so only values 0 to 3 work;
        // others throw IndexOutOfRangeException.
        s.Append("authority=\"" + new[] { "prvg_none", "prvg_user", "prvg_admin", "prvg_adv_admin" }[(int)this.Authority] + "\" ");

        // The flags build "card&face&photo&" and the trailing '&' is cut. Example: Card | Photo
        // gives "card&photo", and None gives "".
        string checkmethodType = string.Empty;
        if ((this.CheckmethodType & FaceIdCheckmethodType.Card) == FaceIdCheckmethodType.Card)
            checkmethodType += "card&";
        if ((this.CheckmethodType & FaceIdCheckmethodType.Face) == FaceIdCheckmethodType.Face)
            checkmethodType += "face&";
        if ((this.CheckmethodType & FaceIdCheckmethodType.Photo) == FaceIdCheckmethodType.Photo)
            checkmethodType += "photo&";
        if (checkmethodType != string.Empty)
            checkmethodType = checkmethodType.Substring(0, checkmethodType.Length - 1);
        s.Append("check_type=\"" + checkmethodType + "\" ");

        string openDoorType = string.Empty;
        if ((this.OpenDoorType & FaceIdCheckmethodType.Card) == FaceIdCheckmethodType.Card)
            openDoorType += "card&";
        if ((this.OpenDoorType & FaceIdCheckmethodType.Face) == FaceIdCheckmethodType.Face)
            openDoorType += "face&";
        if ((this.OpenDoorType & FaceIdCheckmethodType.Photo) == FaceIdCheckmethodType.Photo)
            openDoorType += "photo&";
        if (openDoorType != string.Empty)
            openDoorType = openDoorType.Substring(0, openDoorType.Length - 1);
        s.Append("opendoor_type=\"" + openDoorType + "\" ");

        for (int i = 0; i < this.FaceData.Count; i++)
        {
            // Each face_data template goes on its own line, preceded by CRLF.
            s.Append("\r\n");
            s.Append("face_data=\"" + this.FaceData[i] + "\"");
        }

        return s.ToString();
    }
}
