/*
 * These types shape the data exchanged when listing dossier files to sign. The request carries a
 * status, free-text input and a date window, and the result carries a total count plus the
 * matching files.
 */
using System;
using System.Collections.Generic;

namespace Application.Common.Contracts
{
    public class GetFilesToSignRequest : SearchRequest
    {
        public int Status { get; set; }
        public string inputData { get; set; } = string.Empty;

        /// <summary>
        /// Both defaults read the local clock when the request object is created, which gives a
        /// window from one month before that moment up to it.
        /// </summary>
        public DateTime fromDate { get; set; } = DateTime.Now.AddMonths(-1);
        public DateTime endDate { get; set; } = DateTime.Now;
    }

    public class FilesToSign
    {
        public int Total { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can enumerate data without a null check when a reply
        /// omits the field.
        /// </summary>
        public List<DossierFile> data { get; set; } = new();
    }

    public class DossierFile
    {
        public Guid Id { get; set; }
        public Guid Importinfo_Id { get; set; }
        public string Fullname { get; set; }
        public string Email { get; set; } 
        public string DossierCode { get; set; } 
        public string Url { get; set; }
        public string PrivateUrl { get; set; }
        public string Signer { get; set; }
        public string ProfileCode { get; set; } 
        public bool IsSuccess { get; set; } 
        public int Status { get; set; }  
        public int EmailStatus { get; set; }
        public string Message { get; set; }
        public int SignType { get; set; }
        public int CountError { get; set; }
    }

}
