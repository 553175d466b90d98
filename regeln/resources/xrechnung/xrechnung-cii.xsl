<?xml version="1.0" encoding="UTF-8"?>
<!-- Nationale Regeln der XRechnung (Auswahl) für CII-Rechnungen.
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
    <xsl:call-template name="xrechnung-cii"/>
  </xsl:template>

  <xsl:template match="text() | @*" mode="#all" priority="-10"/>
  <xsl:template match="/" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>
  <xsl:template match="*" mode="#all" priority="-10">
    <xsl:apply-templates mode="#current" select="@*"/>
    <xsl:apply-templates mode="#current" select="node()"/>
  </xsl:template>

  <xsl:template name="xrechnung-cii">
    <schxslt:document>
      <schxslt:pattern id="xrechnung-cii">
        <svrl:active-pattern id="xrechnung-cii" name="XRechnung, CII"/>
      </schxslt:pattern>
      <xsl:apply-templates mode="xrechnung-cii" select="root()"/>
    </schxslt:document>
  </xsl:template>

  <xsl:template match="/rsm:CrossIndustryInvoice" priority="10" mode="xrechnung-cii">
    <xsl:param name="schxslt:patterns-matched" as="xs:string*"/>
    <xsl:choose>
      <xsl:when test="$schxslt:patterns-matched[. = 'xrechnung-cii']">
        <schxslt:rule pattern="xrechnung-cii"/>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="$schxslt:patterns-matched"/>
        </xsl:next-match>
      </xsl:when>
      <xsl:otherwise>
        <schxslt:rule pattern="xrechnung-cii">
          <svrl:fired-rule context="/rsm:CrossIndustryInvoice"/>
          <xsl:if test="not(exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-DE-1</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans)</xsl:attribute>
              <svrl:text>[BR-DE-1]-Eine Rechnung muss Zahlungsanweisungen (BG-16) enthalten.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:DefinedTradeContact))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-DE-2</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:DefinedTradeContact)</xsl:attribute>
              <svrl:text>[BR-DE-2]-Die Gruppe „Seller contact“ (BG-6) muss übermittelt werden.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerReference[normalize-space(.) != '']))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-DE-15</xsl:attribute>
              <xsl:attribute name="flag">fatal</xsl:attribute>
              <xsl:attribute name="test">exists(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerReference[normalize-space(.) != ''])</xsl:attribute>
              <svrl:text>[BR-DE-15]-Das Element „Buyer reference“ (BT-10) muss übermittelt werden.</svrl:text>
            </svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(starts-with(normalize-space(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID), 'urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0'))">
            <svrl:failed-assert location="{schxslt:location(.)}">
              <xsl:attribute name="id">BR-DE-21</xsl:attribute>
              <xsl:attribute name="flag">warning</xsl:attribute>
              <xsl:attribute name="test">starts-with(normalize-space(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID), 'urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0')</xsl:attribute>
              <svrl:text>[BR-DE-21]-Die Spezifikationskennung (BT-24) soll der Kennung der XRechnung entsprechen, gefunden: <xsl:value-of select="normalize-space(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID)"/></svrl:text>
            </svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
        <xsl:next-match>
          <xsl:with-param name="schxslt:patterns-matched" as="xs:string*" select="($schxslt:patterns-matched, 'xrechnung-cii')"/>
        </xsl:next-match>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:transform>
