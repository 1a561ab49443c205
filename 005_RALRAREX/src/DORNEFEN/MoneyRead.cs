/*
 * Turns numeric amounts into spoken words: Vietnamese through Chu, Donvi and Tach, English through
 * NumberToWords. The Vietnamese readers round the amount and split its digit string into a
 * zero-padded leading group plus full three-digit groups from the left. Each group is read with
 * Tach and followed by the scale word Donvi gives for its position. They then cut the 'không trăm'
 * and 'lẻ' that padding puts before the first group and capitalise the first letter.
 * NumberToTextVND with a currency code splits five currencies into whole and hundredths parts,
 * reads each with ReadNum and joins them through ConcatMoneyRead or ConcatMoneyReadJPY.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORNEFEN
{
    /// <summary>
    /// Đọc tiền bằng chữ
    /// </summary>
    public class MoneyRead
    {
        /// <summary>
        /// Digit words indexed by digit value; Chu indexes it directly, so the digit it reads must
        /// be 0 to 9.
        /// </summary>
        static string[] chu = new string[] { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };
        #region Money Read

        /// <summary>
        /// Reads the digit gNumber; chuc is the tens digit of the same group and isDV marks gNumber
        /// as the units digit. A units 1 or 4 after tens 2 or more becomes 'mốt' or 'tư', so
        /// Chu("1", "2", true) gives 'mốt' for 21 while Chu("1", "1", true) stays 'một' for 11.
        /// Either argument failing to parse returns "ERROR".
        /// </summary>
        public static string Chu(string gNumber, string chuc, bool isDV)
        {
            long so;
            if(!long.TryParse(gNumber, out so))
                return "ERROR";
            long scChuc;
            if (!long.TryParse(chuc, out scChuc))
                return "ERROR";

            if (so == 1 && scChuc > 1 && isDV)
            {
                return "mốt";
            }
            if (so == 4 && scChuc > 1 && isDV)
            {
                return "tư";
            }
            return chu[so];
        }

        /// <summary>
        /// Maps a group's position counted from the right to its scale word: "1" is the units group
        /// with no word, "2" nghìn, up to "7" tỷ tỷ, and anything else gives an empty string.
        /// </summary>
        public static string Donvi(string so)
        {
            string dv = "";
            if (so.Equals("1"))
                dv = "";
            if (so.Equals("2"))
                dv = "nghìn";
            if (so.Equals("3"))
                dv = "triệu";
            if (so.Equals("4"))
                dv = "tỷ";
            if (so.Equals("5"))
                dv = "nghìn tỷ";
            if (so.Equals("6"))
                dv = "triệu tỷ";
            if (so.Equals("7"))
                dv = "tỷ tỷ";

            return dv;
        }

        // hàm tách giá tri hàng trăm tai
        public static string Tach(string tach3)
        {
            // Reads one three-digit group (hundreds tr, tens ch, units dv) into words padded with
            // spaces; "000" and input not exactly three characters long give an empty string. The
            // if statements below test mutually exclusive digit patterns, so exactly one sets
            // Tien. A hundreds 0 still reads 'không trăm', which inner groups need (1,005,000
            // gives '... triệu không trăm lẻ năm nghìn'); callers strip it from the leading group.
            string Tien = "";
            if (tach3.Equals("000"))
                return "";

            if (tach3.Length == 3)
            {
                string tr = tach3.Trim().Substring(0, 1).Trim();
                string ch = tach3.Trim().Substring(1, 1).Trim();
                string dv = tach3.Trim().Substring(2, 1).Trim();

                // Tens 0 puts 'lẻ' before the units: 105 gives 'một trăm lẻ năm', 007 gives '
                // không trăm lẻ bảy '.
                if (tr.Equals("0") && ch.Equals("0"))
                    Tien = " không trăm lẻ " + Chu(dv.Trim(), ch, true) + " ";

                if (!tr.Equals("0") && ch.Equals("0") && dv.Equals("0"))
                    Tien = Chu(tr.Trim(), ch, false).Trim() + " trăm ";

                if (!tr.Equals("0") && ch.Equals("0") && !dv.Equals("0"))
                    Tien = Chu(tr.Trim(), ch, false).Trim() + " trăm "
                        + "lẻ " + Chu(dv.Trim(), ch, true).Trim() + " ";

                // Tens 2 to 9 use 'mươi'; units 5 becomes 'lăm' and units 1 or 4 become 'mốt' or
                // 'tư' through Chu, so 041 reads ' không trăm bốn mươi mốt ' and 234 'hai trăm ba
                // mươi tư '.
                if (tr.Equals("0") && Convert.ToInt32(ch) > 1 && Convert.ToInt32(dv) > 0 && !dv.Equals("5"))
                    Tien = " không trăm "
                        + Chu(ch.Trim(), ch, false).Trim() + " mươi " + Chu(dv.Trim(), ch, true).Trim() + " ";

                if (tr.Equals("0") && Convert.ToInt32(ch) > 1 && dv.Equals("0"))
                    Tien = " không trăm "
                        + Chu(ch.Trim(), ch, false).Trim() + " mươi ";

                if (tr.Equals("0") && Convert.ToInt32(ch) > 1 && dv.Equals("5"))
                    Tien = " không trăm "
                        + Chu(ch.Trim(), ch, false).Trim() + " mươi lăm ";

                // Tens 1 reads 'mười' with no digit word, and units 5 after it still becomes
                // 'lăm': 015 gives ' không trăm mười lăm '.
                if (tr.Equals("0") && ch.Equals("1") && Convert.ToInt32(dv) > 0 && !dv.Equals("5"))
                    Tien = " không trăm mười "
                        + Chu(dv.Trim(), ch, true).Trim() + " ";

                if (tr.Equals("0") && ch.Equals("1") && dv.Equals("0"))
                    Tien = " không trăm mười ";

                if (tr.Equals("0") && ch.Equals("1") && dv.Equals("5"))
                    Tien = " không trăm mười lăm ";

                if (Convert.ToInt32(tr) > 0 && Convert.ToInt32(ch) > 1
                    && Convert.ToInt32(dv) > 0 && !dv.Equals("5"))
                    Tien = Chu(tr.Trim(), ch, false).Trim()
                        + " trăm " + Chu(ch.Trim(), ch, false).Trim()
                        + " mươi " + Chu(dv.Trim(), ch, true).Trim() + " ";

                if (Convert.ToInt32(tr) > 0 && Convert.ToInt32(ch) > 1 && dv.Equals("0"))
                    Tien = Chu(tr.Trim(), ch, false).Trim()
                        + " trăm " + Chu(ch.Trim(), ch, false).Trim()
                        + " mươi ";

                if (Convert.ToInt32(tr) > 0 && Convert.ToInt32(ch) > 1 && dv.Equals("5"))
                    Tien = Chu(tr.Trim(), ch, false).Trim()
                        + " trăm " + Chu(ch.Trim(), ch, false).Trim()
                        + " mươi lăm ";

                if (Convert.ToInt32(tr) > 0 && ch.Equals("1") && Convert.ToInt32(dv) > 0 && !dv.Equals("5"))
                    Tien = Chu(tr.Trim(), ch, false).Trim()
                        + " trăm mười " + Chu(dv.Trim(), ch, true).Trim() + " ";

                if (Convert.ToInt32(tr) > 0 && ch.Equals("1") && dv.Equals("0"))
                    Tien = Chu(tr.Trim(), ch, false).Trim() + " trăm mười ";

                if (Convert.ToInt32(tr) > 0 && ch.Equals("1") && dv.Equals("5"))
                    Tien = Chu(tr.Trim(), ch, false).Trim() + " trăm mười lăm ";

            }
            return Tien;
        }

        //Ham doc so thanh chu VND :)
        /// <summary>
        /// Ham doc so thanh chu (Version 2)
        /// </summary>
        /// <param name="gNum"> Number for reading</param>
        /// <returns> Tra ve string</returns>
        public static string NumberToTextVND(double gNum)
        {
            // Reads a whole amount of dong ending in ' đồng chẵn.'; Math.Round below rounds halves
            // to even, so 2.5 reads as 2 and fractions are dropped.
            if (Math.Round(gNum, 0) == 0)
                return "Không đồng chẵn";

            string ketqua = "", sochuc = "", sodu = "";

            double sotien = Math.Round(Math.Abs(gNum), 0);

            string sTach = Convert.ToString(sotien);

            // teen counts full three-digit groups and le the digits left at the front: 1234567 has
            // 7 digits, so teen is 2 and le is 1.
            int teen = sTach.Length / 3; //  Phan nguyen

            int le = sTach.Length - (teen * 3); //  phan le

            string dau = "";
            if (gNum < 0)
                dau = "[-]";

            // The leftover digits are zero-padded into a group Tach can read, "001" for 1234567.
            if (le.Equals(1))
                sochuc = "00"
                    + sotien.ToString().Trim().Substring(0, 1).Trim();

            if (le.Equals(2))
                sochuc = "0"
                    + sotien.ToString().Trim().Substring(0, 2).Trim();

            if (le.Equals(0))
                sochuc = "000";

            // sodu keeps exactly teen full groups, "234567" here; with two or fewer digits it
            // stays empty, and teen is then 0 so the loop never reads it.
            if (sotien.ToString().Length > 2)
                sodu = sotien.ToString().Trim().Substring(le, sotien.ToString().Length - le).Trim();

            // The leading group sits at position teen + 1, so 1234567 reads its "001" with
            // Donvi("3"), triệu.
            int block = teen + 1;
            if (le > 0)
                ketqua = Tach(sochuc).Trim() + " " + Donvi(block.ToString().Trim());

            int vongtach = teen;
            int bantel = teen;
            int vitri = 1;
            string svohong = "";
            // Each pass reads the next three digits from the left; positions run from teen down to
            // 1, so 1234567 appends 'hai trăm ba mươi tư nghìn' then 'năm trăm sáu mươi bảy' with
            // no scale word. An all-zero group adds neither words nor scale word.
            while (vongtach > 0)
            {
                svohong = sodu.Trim().Substring(0, 3).Trim();
                ketqua = ketqua.Trim() + " " + Tach(svohong.Trim()).Trim();

                teen = bantel + 1 - vitri;
                if (!svohong.Equals("000"))
                    ketqua = ketqua.Trim() + " " + Donvi(teen.ToString().Trim()).Trim();

                sodu = sodu.Trim().Substring(3, sodu.Trim().Length - 3); //sau khi tach bo di 3 so

                vongtach = vongtach - 1;
                vitri = vitri + 1;

            }

            //loai trong tu "mott ti tyi"
            if (ketqua.Trim().Substring(0, 1).Equals("k"))
                ketqua = ketqua.Trim().Substring(10, ketqua.Trim().Length - 10).Trim();

            //loai trong tu "lel ti tyi"
            if (ketqua.Trim().Substring(0, 1).Equals("l"))
                ketqua = ketqua.Trim().Substring(2, ketqua.Trim().Length - 2).Trim();


            // By here the padding is gone: the leading 'không trăm' (ten characters) and then 'lẻ'
            // are cut, so 5 goes from 'không trăm lẻ năm' to 'lẻ năm' to 'năm'. 1234567 ends as
            // 'Một triệu hai trăm ba mươi tư nghìn năm trăm sáu mươi bảy đồng chẵn.'; an empty dau
            // is removed by the final Trim.
            if (ketqua.Trim().Length > 0)
                ketqua = dau.Trim() + " " + ketqua.Trim().Substring(0, 1).Trim().ToUpper() + ketqua.Trim().Substring(1, ketqua.Trim().Length - 1).Trim() + " đồng chẵn.";
            return ketqua.Trim();
        }
        /// <summary>
        /// Reads gNum followed by the caller's unit word readByText; zero gives 'Không ' plus
        /// readByText, or 'đồng chẵn' when readByText is empty.
        /// </summary>
        public static string NumberToTextVND(double gNum, string readByText, string currencyCode)
        {
            //Number nhỏ hơn 0
            if (gNum < 0)
                return "\\";

            //Trường hợp = 0
            if (gNum == 0)
                return "Không " + (readByText == "" ? "đồng chẵn" : readByText);

            //Trường hợp vnd < 1, sẽ trả về không đồng
            if (currencyCode == "VND" && gNum < 1)
                return "Không đồng chẵn";

            string ketqua = "";
            double dNguyen = 0;
            double dLe = 0;

            #region New Update Read USD, Đơn vị CENT 

            // These five codes split into a whole part and hundredths; every other code goes to
            // the else branch, rounded to whole units by ReadNum and followed by readByText.
            if (currencyCode == "JPY" || currencyCode == "EUR" || currencyCode == "USD" || currencyCode == "SGD" || currencyCode == "AUD")
            {
                dNguyen = Math.Truncate((double)gNum);
                // Hundredths are truncated through decimal, not rounded: 12.345 gives 0.345 * 100
                // = 34.5, then 34.
                dLe = (int)((decimal)gNum % 1 * 100);

                // readLe holds the words for the whole part and readNguyen those for the
                // hundredths; in this argument order they become the callee's readNguyen and
                // readLe. A zero part stays empty.
                string readLe = dNguyen > 0 ? ReadNum(dNguyen) : "";
                string readNguyen = dLe > 0 ? ReadNum((double)dLe) : "";

                if (currencyCode == "JPY")
                {
                    ketqua = ConcatMoneyReadJPY(readLe, readNguyen, readByText, currencyCode);
                }
                else {
                    ketqua = ConcatMoneyRead(readLe, readNguyen, readByText, currencyCode);
                }
            }
            else
            {
                ketqua = ReadNum(gNum) + " " + readByText;
            }
            #endregion Read USD, Đơn vị CENT

            return ketqua;
        }

        /// <summary>
        /// Same grouping and cutting as NumberToTextVND, but on the absolute value, so a minus sign
        /// never enters the digit string; negatives get 'Âm' in front, and no currency words are
        /// added. The result starts with a capital, 5 giving 'Năm'.
        /// </summary>
        private static string ReadNum(double gNum)
        {
            string ketqua = "", sochuc = "", sodu = "";

            double sotien = Math.Round(Math.Abs(gNum), 0);
            if (sotien == 0)
                return "Không";
            string sTach = Convert.ToString(sotien);

            int teen = sTach.Length / 3; //  Phan nguyen

            int le = sTach.Length - (teen * 3); //  phan le 

            string dau = "";
            if (gNum < 0)
                dau = "Âm";

            if (le.Equals(1))
                sochuc = "00" + sotien.ToString().Trim().Substring(0, 1).Trim();
            if (le.Equals(2))
                sochuc = "0" + sotien.ToString().Trim().Substring(0, 2).Trim();
            if (le.Equals(0))
                sochuc = "000";

            if (sotien.ToString().Length > 2)
                sodu = sotien.ToString().Trim().Substring(le, sotien.ToString().Length - le).Trim();

            int block = teen + 1;
            if (le > 0)
                ketqua = Tach(sochuc).Trim() + " " + Donvi(block.ToString().Trim());

            int vongtach = teen;
            int bantel = teen;
            int vitri = 1;
            string svohong = "";
            while (vongtach > 0)
            {
                svohong = sodu.Trim().Substring(0, 3).Trim();
                ketqua = ketqua.Trim() + " " + Tach(svohong.Trim()).Trim();

                teen = bantel + 1 - vitri;
                if (!svohong.Equals("000"))
                    ketqua = ketqua.Trim() + " " + Donvi(teen.ToString().Trim()).Trim();

                sodu = sodu.Trim().Substring(3, sodu.Trim().Length - 3); //sau khi tach bo di 3 so

                vongtach = vongtach - 1;
                vitri = vitri + 1;
            }

            //loai trong tu "mott ti tyi"
            if (ketqua.Trim().Substring(0, 1).Equals("k"))
                ketqua = ketqua.Trim().Substring(10, ketqua.Trim().Length - 10).Trim();

            //loai trong tu "lel ti tyi"
            if (ketqua.Trim().Substring(0, 1).Equals("l"))
                ketqua = ketqua.Trim().Substring(2, ketqua.Trim().Length - 2).Trim();

            if (ketqua.Trim().Length > 0)
                ketqua = dau.Trim() + " " + ketqua.Trim().Substring(0, 1).Trim().ToUpper() + ketqua.Trim().Substring(1, ketqua.Trim().Length - 1).Trim();

            return ketqua.Trim();
        }

        /// <summary>
        /// Joins whole part plus readByText and hundredths plus 'xu' with 'và', lower-casing the
        /// second part: 12.05 with readByText 'đô la' gives 'Mười hai đô la và năm xu'.
        /// currencyCode is unused; with no whole part the hundredths keep their capital, and with
        /// neither part, as under one hundredth, the result is empty.
        /// </summary>
        private static string ConcatMoneyRead(string readNguyen, string readLe, string readByText, string currencyCode)
        {
            string ketqua = "";

            bool hasPhanNguyen = !string.IsNullOrWhiteSpace(readNguyen);
            bool hasPhanLe = !string.IsNullOrWhiteSpace(readLe);

            if (hasPhanNguyen)
            {
                readNguyen += " " + readByText;
            }

            if (hasPhanLe)
            {
                readLe += " xu";
            }

            if (hasPhanNguyen && !hasPhanLe)
            {
                ketqua = readNguyen;
            }
            else if (hasPhanNguyen && hasPhanLe)
            {
                ketqua = readNguyen + " và " + readLe.ToLower();
            }
            else
            {
                ketqua = readLe;
            }

            return ketqua;
        }

        /// <summary>
        /// Reads hundredths as digits after a decimal point joined by 'phẩy', always ending with
        /// readByText. A one-digit value gets 'không' first, so 3.05 reads 'Ba phẩy không năm'
        /// while 3.50 reads 'Ba phẩy năm mươi'; with no whole part the text starts 'Không phẩy'.
        /// </summary>
        private static string ConcatMoneyReadJPY(string readNguyen, string readLe, string readByText, string currencyCode)
        {
            string ketqua = "";

            bool hasPhanNguyen = !string.IsNullOrWhiteSpace(readNguyen);
            bool hasPhanLe = !string.IsNullOrWhiteSpace(readLe);

            if (hasPhanLe && checkJPYLe(readLe))
            {
                readLe = "không " + readLe;
            }

            if (hasPhanNguyen && !hasPhanLe)
            {
                ketqua = readNguyen;
            }
            else if (hasPhanNguyen && hasPhanLe)
            {
                ketqua = readNguyen + " phẩy " + readLe.ToLower();
            }
            else
            {
                ketqua = "Không phẩy " + readLe.ToLower();
            }

            return ketqua + " " + readByText;
        }


        /// <summary>
        /// Matches only ReadNum's capitalised outputs for 1 to 9; 10 reads 'Mười' and is not
        /// listed.
        /// </summary>
        private static bool checkJPYLe(string readLe)
        {
            List<string> listMoney = new List<string> { "Một", "Hai", "Ba", "Bốn", "Năm", "Sáu", "Bảy", "Tám", "Chín" };
            return listMoney.Contains(readLe);
        }

        //Ham doc so thanh chu tieng Anh :)
        public static string NumberToWordENG(decimal gNum, string readByText, string currencyCode)
        {
            // Zero reads 'zero' plus readByText, or the Vietnamese 'đồng chẵn' when readByText is
            // empty; non-zero amounts ignore readByText.
            if (gNum == 0)
                return "zero " + (readByText == "" ? "đồng chẵn" : readByText);

            string ketqua = "";
            decimal dNguyen, dLe;

            if (currencyCode == "USD")
            {
                // Cents are truncated to two digits: 1.25 gives 'one dollar and twenty-five
                // cents', 3.00 just 'three dollars'.
                dNguyen = Math.Truncate(gNum);
                dLe = ((long)(gNum % 1 * 100));
                ketqua = NumberToWords((long)(dNguyen)) + " " + (dNguyen == 1 ? "dollar" : "dollars") + (dLe > 0 ? " and " + NumberToWords((long)dLe).ToLower() + (dLe == 1 ? " cent" : " cents") : "");
            }
            else if (currencyCode == "VND")
            {
                // VND and every other code cast to long, dropping any fraction; only VND gets
                // 'Viet Nam Dong' after the words.
                ketqua = NumberToWords((long)(gNum)) + " Viet Nam Dong";
            }
            else return NumberToWords((long)(gNum));
            return ketqua;
        }

        /// <summary>
        /// Recursively reads billions, millions, thousands and hundreds as counts of themselves,
        /// then the last two digits, with 'and' before them only when a larger part was read: 1005
        /// gives 'one thousand and five', 342 'three hundred and forty-two'.
        /// </summary>
        static string NumberToWords(long number)
        {
            if (number == 0)
                return "zero";

            if (number < 0)
                return "minus " + NumberToWords(Math.Abs(number));

            string words = "";

            if ((number / 1000000000) > 0)
            {
                words += NumberToWords((number / 1000000000)) + " billion ";
                number %= 1000000000;
            }

            if ((number / 1000000) > 0)
            {
                words += NumberToWords((number / 1000000)) + " million ";
                number %= 1000000;
            }

            if ((number / 1000) > 0)
            {
                words += NumberToWords((number / 1000)) + " thousand ";
                number %= 1000;
            }

            if ((number / 100) > 0)
            {
                words += NumberToWords((number / 100)) + " hundred ";
                number %= 100;
            }

            if (number > 0)
            {
                if (words != "")
                    words += "and ";

                var unitsMap = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
                var tensMap = new[] { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

                // Below 20 the word comes straight from unitsMap; otherwise a tens word plus a
                // hyphenated unit, 47 giving 'forty-seven'.
                if (number < 20)
                    words += unitsMap[number];
                else
                {
                    words += tensMap[number / 10];
                    if ((number % 10) > 0)
                        words += "-" + unitsMap[number % 10];
                }
            }
            return words.Trim();
        }

        #endregion
    }
}
