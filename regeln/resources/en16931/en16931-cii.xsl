<?xml version="1.0" encoding="UTF-8"?>
<!-- Geschäftsregeln der EN 16931 (Auswahl) für CII-Rechnungen.
     Von Hand geschrieben in der Form, die SchXslt 1.x aus Schematron erzeugt. -->
<xsl:transform xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
               xmlns:schxslt="https://doi.org/10.5281/zenodo.1495494"
               xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
               xmlns:xs="http://www.w3.org/2001/XMLSchema"
               xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
               xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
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
    <xsl:call-template name="en16931-cii"/>
  </xsl:template>

  <xsl:template match="text() | @*" mode="#all" priority="-10"/>
  <xsl:template match="/" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>
  <xsl:template match="*" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="@*"/>
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>

  <xsl:template name="en16931-cii">
    <schxslt:document>
      <schxslt:pattern id="en16931-cii">
        <svrl:active-pattern id="en16931-cii" name="EN 16931, CII"/>
      </schxslt:pattern>
      <xsl:apply-templates mode="en16931-cii" select="root()"/>
    </schxslt:document>
  </xsl:template>

  <xsl:template match="/rsm:CrossIndustryInvoice" priority="10" mode="en16931-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-cii']">
        <schxslt:rule pattern="en16931-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-cii">
          <svrl:fired-rule context="/rsm:CrossIndustryInvoice"/>
          <xsl:if test="not(exists(rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-16</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem)</xsl:attribute>
              <svrl:text>[BR-16]-Eine Rechnung muss mindestens eine Rechnungsposition (BG-25) enthalten.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-18</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax)</xsl:attribute>
              <svrl:text>[BR-CO-18]-Eine Rechnung muss mindestens eine Aufschlüsselung der Umsatzsteuer (BG-23) enthalten.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation" priority="9" mode="en16931-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-cii']">
        <schxslt:rule pattern="en16931-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-cii">
          <svrl:fired-rule context="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation"/>
          <xsl:if test="not(xs:decimal(ram:LineTotalAmount) = sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-10</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(ram:LineTotalAmount) = sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-10]-Die Summe der Nettobeträge der Rechnungspositionen (BT-106) muss der Summe aller Positionsnettobeträge (BT-131) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(xs:decimal(ram:TaxTotalAmount[@currencyID = ../../ram:InvoiceCurrencyCode]) = sum(for $b in ../ram:ApplicableTradeTax/ram:CalculatedAmount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-14</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(ram:TaxTotalAmount[@currencyID = ../../ram:InvoiceCurrencyCode]) = sum(for $b in ../ram:ApplicableTradeTax/ram:CalculatedAmount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-14]-Der Umsatzsteuergesamtbetrag (BT-110) muss der Summe der Steuerbeträge je Kategorie (BT-117) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(xs:decimal(ram:GrandTotalAmount) = xs:decimal(ram:TaxBasisTotalAmount) + sum(for $b in ram:TaxTotalAmount[@currencyID = ../../ram:InvoiceCurrencyCode] return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-CO-15</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(ram:GrandTotalAmount) = xs:decimal(ram:TaxBasisTotalAmount) + sum(for $b in ram:TaxTotalAmount[@currencyID = ../../ram:InvoiceCurrencyCode] return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-CO-15]-Der Rechnungsgesamtbetrag mit Umsatzsteuer (BT-112) muss dem Gesamtbetrag ohne Umsatzsteuer (BT-109) zuzüglich der Umsatzsteuer (BT-110) entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax[normalize-space(ram:CategoryCode) = 'S']" priority="8" mode="en16931-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:variable name="satz" select="xs:decimal(ram:RateApplicablePercent)"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-cii']">
        <schxslt:rule pattern="en16931-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-cii">
          <svrl:fired-rule context="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:ApplicableTradeTax[normalize-space(ram:CategoryCode) = 'S']"/>
          <xsl:if test="not(xs:decimal(ram:BasisAmount) = sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement[ram:ApplicableTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount return xs:decimal($b)) + sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[normalize-space(ram:ChargeIndicator) = 'true'][ram:CategoryTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:ActualAmount return xs:decimal($b)) - sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[normalize-space(ram:ChargeIndicator) = 'false'][ram:CategoryTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:ActualAmount return xs:decimal($b)))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-S-08</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">xs:decimal(ram:BasisAmount) = sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement[ram:ApplicableTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount return xs:decimal($b)) + sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[normalize-space(ram:ChargeIndicator) = 'true'][ram:CategoryTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:ActualAmount return xs:decimal($b)) - sum(for $b in /rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeAllowanceCharge[normalize-space(ram:ChargeIndicator) = 'false'][ram:CategoryTradeTax[normalize-space(ram:CategoryCode) = 'S'][xs:decimal(ram:RateApplicablePercent) = $satz]]/ram:ActualAmount return xs:decimal($b))</xsl:attribute>
              <svrl:text>[BR-S-08]-Für jeden Steuersatz der Kategorie „Standard rated“ (S) muss der steuerpflichtige Betrag (BT-116) der Summe der Positionsnettobeträge (BT-131) zuzüglich der Zuschläge (BT-99) abzüglich der Nachlässe (BT-92) dieser Kategorie und dieses Satzes entsprechen.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode" priority="7" mode="en16931-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-cii']">
        <schxslt:rule pattern="en16931-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-cii">
          <svrl:fired-rule context="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode"/>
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
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="ram:PostalTradeAddress/ram:CountryID" priority="6" mode="en16931-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'en16931-cii']">
        <schxslt:rule pattern="en16931-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="en16931-cii">
          <svrl:fired-rule context="ram:PostalTradeAddress/ram:CountryID"/>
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
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'en16931-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:transform>
