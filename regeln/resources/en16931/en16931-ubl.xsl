<?xml version="1.0" encoding="UTF-8"?>
<!-- Geschäftsregeln der EN 16931 (Auswahl) für UBL-Rechnungen.
     Von Hand geschrieben in der Form, die SchXslt 1.x aus Schematron erzeugt. -->
<xsl:transform xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
               xmlns:schxslt="https://doi.org/10.5281/zenodo.1495494"
               xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
               xmlns:xs="http://www.w3.org/2001/XMLSchema"
               xmlns:ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
               xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
               xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
               version="2.0">
  <rdf:Description xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#"
                   xmlns:dct="http://purl.org/dc/terms/"
                   xmlns:skos="http://www.w3.org/2004/02/skos/core#">
    <dct:creator>
      <dct:Agent>
        <skos:prefLabel>SchXslt/1.x-Form (von Hand geschrieben)</skos:prefLabel>
      </dct:Agent>
    </dct:creator>
  </rdf:Description>

  <xsl:output indent="yes"/>

  <xsl:template match="root()">
    <xsl:call-template name="en16931-ubl"/>
  </xsl:template>

  <xsl:template match="text() | @*" mode="#all" priority="-10"/>
  <xsl:template match="/" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>
  <xsl:template match="*" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="@*"/>
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>

  <xsl:template name="en16931-ubl">
    <schxslt:document>
      <schxslt:pattern id="en16931-ubl">
        <svrl:active-pattern id="en16931-ubl" name="EN 16931, UBL"/>
      </schxslt:pattern>
      <xsl:apply-templates mode="en16931-ubl" select="root()"/>
    </schxslt:document>
  </xsl:template>

  <xsl:template match="/ubl:Invoice" priority="10" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="/ubl:Invoice"/>
          <xsl:if test="not(exists(cac:InvoiceLine))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-16</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(cac:InvoiceLine)</xsl:attribute>
              <svrl:text>[BR-16]-Eine Rechnung muss mindestens eine Rechnungsposition (BG-25) enthalten.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(exists(cac:TaxTotal/cac:TaxSubtotal))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-18</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(cac:TaxTotal/cac:TaxSubtotal)</xsl:attribute>
              <svrl:text>[BR-CO-18]-Eine Rechnung muss mindestens eine Aufschlüsselung der Umsatzsteuer (BG-23) enthalten.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/ubl:Invoice/cac:LegalMonetaryTotal" priority="9" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="/ubl:Invoice/cac:LegalMonetaryTotal"/>
          <xsl:if test="not(xs:decimal(cbc:LineExtensionAmount) = sum(for $b in ../cac:InvoiceLine/cbc:LineExtensionAmount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-10</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(cbc:LineExtensionAmount) = sum(for $b in ../cac:InvoiceLine/cbc:LineExtensionAmount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-10]-Die Summe der Nettobeträge der Rechnungspositionen (BT-106) muss der Summe aller Positionsnettobeträge (BT-131) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(xs:decimal(cbc:TaxInclusiveAmount) = xs:decimal(cbc:TaxExclusiveAmount) + sum(for $b in ../cac:TaxTotal/cbc:TaxAmount[@currencyID = ../../cbc:DocumentCurrencyCode] return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-15</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(cbc:TaxInclusiveAmount) = xs:decimal(cbc:TaxExclusiveAmount) + sum(for $b in ../cac:TaxTotal/cbc:TaxAmount[@currencyID = ../../cbc:DocumentCurrencyCode] return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-15]-Der Rechnungsgesamtbetrag mit Umsatzsteuer (BT-112) muss dem Gesamtbetrag ohne Umsatzsteuer (BT-109) zuzüglich der Umsatzsteuer (BT-110) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/ubl:Invoice/cac:TaxTotal[cac:TaxSubtotal]" priority="8" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="/ubl:Invoice/cac:TaxTotal[cac:TaxSubtotal]"/>
          <xsl:if test="not(xs:decimal(cbc:TaxAmount) = sum(for $b in cac:TaxSubtotal/cbc:TaxAmount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-14</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(cbc:TaxAmount) = sum(for $b in cac:TaxSubtotal/cbc:TaxAmount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-14]-Der Umsatzsteuergesamtbetrag (BT-110) muss der Summe der Steuerbeträge je Kategorie (BT-117) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/ubl:Invoice/cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory[normalize-space(cbc:ID) = 'S']" priority="7" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:variable name="satz" select="xs:decimal(cbc:Percent)"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="/ubl:Invoice/cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory[normalize-space(cbc:ID) = 'S']"/>
          <xsl:if test="not(xs:decimal(../cbc:TaxableAmount) = sum(for $b in /ubl:Invoice/cac:InvoiceLine[cac:Item/cac:ClassifiedTaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:LineExtensionAmount return xs:decimal($b)) + sum(for $b in /ubl:Invoice/cac:AllowanceCharge[normalize-space(cbc:ChargeIndicator) = 'true'][cac:TaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:Amount return xs:decimal($b)) - sum(for $b in /ubl:Invoice/cac:AllowanceCharge[normalize-space(cbc:ChargeIndicator) = 'false'][cac:TaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:Amount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-S-08</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(../cbc:TaxableAmount) = sum(for $b in /ubl:Invoice/cac:InvoiceLine[cac:Item/cac:ClassifiedTaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:LineExtensionAmount return xs:decimal($b)) + sum(for $b in /ubl:Invoice/cac:AllowanceCharge[normalize-space(cbc:ChargeIndicator) = 'true'][cac:TaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:Amount return xs:decimal($b)) - sum(for $b in /ubl:Invoice/cac:AllowanceCharge[normalize-space(cbc:ChargeIndicator) = 'false'][cac:TaxCategory[normalize-space(cbc:ID) = 'S'][xs:decimal(cbc:Percent) = $satz]]/cbc:Amount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-S-08]-Für jeden Steuersatz der Kategorie „Standard rated“ (S) muss der steuerpflichtige Betrag (BT-116) der Summe der Positionsnettobeträge (BT-131) zuzüglich der Zuschläge (BT-99) abzüglich der Nachlässe (BT-92) dieser Kategorie und dieses Satzes entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/ubl:Invoice/cbc:DocumentCurrencyCode" priority="6" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="/ubl:Invoice/cbc:DocumentCurrencyCode"/>
          <xsl:if test="not(contains(' AED AFN ALL AMD ANG AOA ARS AUD AWG AZN BAM BBD BDT BGN BHD BIF BMD BND BOB BOV BRL BSD BTN BWP BYN BZD CAD CDF CHE CHF CHW CLF CLP CNY COP COU CRC CUC CUP CVE CZK DJF DKK DOP DZD EGP ERN ETB EUR FJD FKP GBP GEL GHS GIP GMD GNF GTQ GYD HKD HNL HRK HTG HUF IDR ILS INR IQD IRR ISK JMD JOD JPY KES KGS KHR KMF KPW KRW KWD KYD KZT LAK LBP LKR LRD LSL LYD MAD MDL MGA MKD MMK MNT MOP MRU MUR MVR MWK MXN MXV MYR MZN NAD NGN NIO NOK NPR NZD OMR PAB PEN PGK PHP PKR PLN PYG QAR RON RSD RUB RWF SAR SBD SCR SDG SEK SGD SHP SLE SLL SOS SRD SSP STN SVC SYP SZL THB TJS TMT TND TOP TRY TTD TWD TZS UAH UGX USD USN UYI UYU UYW UZS VED VES VND VUV WST XAF XAG XAU XBA XBB XBC XBD XCD XCG XDR XOF XPD XPF XPT XSU XTS XUA XXX YER ZAR ZMW ZWG ZWL ', concat(' ', normalize-space(.), ' ')))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CL-04</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">contains(' AED AFN ALL AMD ANG AOA ARS AUD AWG AZN BAM BBD BDT BGN BHD BIF BMD BND BOB BOV BRL BSD BTN BWP BYN BZD CAD CDF CHE CHF CHW CLF CLP CNY COP COU CRC CUC CUP CVE CZK DJF DKK DOP DZD EGP ERN ETB EUR FJD FKP GBP GEL GHS GIP GMD GNF GTQ GYD HKD HNL HRK HTG HUF IDR ILS INR IQD IRR ISK JMD JOD JPY KES KGS KHR KMF KPW KRW KWD KYD KZT LAK LBP LKR LRD LSL LYD MAD MDL MGA MKD MMK MNT MOP MRU MUR MVR MWK MXN MXV MYR MZN NAD NGN NIO NOK NPR NZD OMR PAB PEN PGK PHP PKR PLN PYG QAR RON RSD RUB RWF SAR SBD SCR SDG SEK SGD SHP SLE SLL SOS SRD SSP STN SVC SYP SZL THB TJS TMT TND TOP TRY TTD TWD TZS UAH UGX USD USN UYI UYU UYW UZS VED VES VND VUV WST XAF XAG XAU XBA XBB XBC XBD XCD XCG XDR XOF XPD XPF XPT XSU XTS XUA XXX YER ZAR ZMW ZWG ZWL ', concat(' ', normalize-space(.), ' '))</xsl:attribute>
              <svrl:text>[BR-CL-04]-Der Code der Rechnungswährung (BT-5) muss aus der Liste ISO 4217 stammen, gefunden: <xsl:value-of select="normalize-space(.)"/></svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="cac:Country/cbc:IdentificationCode" priority="5" mode="en16931-ubl">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-ubl']">
        <schxslt:rule pattern="en16931-ubl"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-ubl">
          <svrl:fired-rule context="cac:Country/cbc:IdentificationCode"/>
          <xsl:if test="not(contains(' AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ BA BB BD BE BF BG BH BI BJ BL BM BN BO BQ BR BS BT BV BW BY BZ CA CC CD CF CG CH CI CK CL CM CN CO CR CU CV CW CX CY CZ DE DJ DK DM DO DZ EC EE EG EH ER ES ET FI FJ FK FM FO FR GA GB GD GE GF GG GH GI GL GM GN GP GQ GR GS GT GU GW GY HK HM HN HR HT HU ID IE IL IM IN IO IQ IR IS IT JE JM JO JP KE KG KH KI KM KN KP KR KW KY KZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME MF MG MH MK ML MM MN MO MP MQ MR MS MT MU MV MW MX MY MZ NA NC NE NF NG NI NL NO NP NR NU NZ OM PA PE PF PG PH PK PL PM PN PR PS PT PW PY QA RE RO RS RU RW SA SB SC SD SE SG SH SI SJ SK SL SM SN SO SR SS ST SV SX SY SZ TC TD TF TG TH TJ TK TL TM TN TO TR TT TV TW TZ UA UG UM US UY UZ VA VC VE VG VI VN VU WF WS XI YE YT ZA ZM ZW ', concat(' ', normalize-space(.), ' ')))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CL-14</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">contains(' AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ BA BB BD BE BF BG BH BI BJ BL BM BN BO BQ BR BS BT BV BW BY BZ CA CC CD CF CG CH CI CK CL CM CN CO CR CU CV CW CX CY CZ DE DJ DK DM DO DZ EC EE EG EH ER ES ET FI FJ FK FM FO FR GA GB GD GE GF GG GH GI GL GM GN GP GQ GR GS GT GU GW GY HK HM HN HR HT HU ID IE IL IM IN IO IQ IR IS IT JE JM JO JP KE KG KH KI KM KN KP KR KW KY KZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME MF MG MH MK ML MM MN MO MP MQ MR MS MT MU MV MW MX MY MZ NA NC NE NF NG NI NL NO NP NR NU NZ OM PA PE PF PG PH PK PL PM PN PR PS PT PW PY QA RE RO RS RU RW SA SB SC SD SE SG SH SI SJ SK SL SM SN SO SR SS ST SV SX SY SZ TC TD TF TG TH TJ TK TL TM TN TO TR TT TV TW TZ UA UG UM US UY UZ VA VC VE VG VI VN VU WF WS XI YE YT ZA ZM ZW ', concat(' ', normalize-space(.), ' '))</xsl:attribute>
              <svrl:text>[BR-CL-14]-Ländercodes müssen aus der Liste ISO 3166-1 (Alpha-2) stammen, gefunden: <xsl:value-of select="normalize-space(.)"/></svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-ubl')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:transform>
